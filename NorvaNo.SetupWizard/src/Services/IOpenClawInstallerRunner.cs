/*
 * Declares a seam for downloading a file, running a process with extra environment variables while
 * streaming its output, and probing a bin directory for a Node version.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

#nullable enable

namespace NorvaNo.SetupWizard.Services
{
    internal interface IOpenClawInstallerRunner
    {
        Task DownloadAsync(Uri source, string destinationPath, Action<string> onOutput, CancellationToken cancellationToken);

        Task<OpenClawInstallerProcessResult> RunAsync(string fileName, IReadOnlyList<string> arguments, IReadOnlyDictionary<string, string> additionalEnvironment, Action<string> onOutput, CancellationToken cancellationToken);

        /// <summary>
        /// A null result means no version triple was produced.
        /// </summary>
        Task<(int Major, int Minor, int Patch)?> ProbeCompatibleNodeAsync(string binDirectory, CancellationToken cancellationToken);
    }
}
