/*
 * Classifies tools by category and action; unset values read as Filesystem and ReadText.
 */
using System.Collections.Generic;
using NorvaNo.Contracts.Policy;

namespace NorvaNo.Contracts.Tools;

public enum ToolCategory { Filesystem, Network, GitOps, DotnetOps, NpmOps, Process }
public enum ToolAction   { ReadText, WriteText, List, HttpFetch, Execute }
