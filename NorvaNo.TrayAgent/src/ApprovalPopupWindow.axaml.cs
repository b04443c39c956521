/*
 * Builds the tray popup's list of pending approvals from the poller's current snapshot, one card
 * per approval, and turns button clicks into approve or deny calls on that poller.
 * RefreshApprovals clears and rebuilds the whole list, first handing the arming gate the decision
 * keys of the rows it is about to render. Each decision button is dimmed until the gate's
 * remaining delay passes, and it checks TryHonourClick before acting. After a decision the list is
 * rebuilt, and the window hides once the snapshot is empty. The window also hides on deactivation,
 * dismiss or dashboard request, and it forwards restart choices to its host through
 * RestartRequested.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using NorvaNo.Core;

namespace NorvaNo.TrayAgent;

/// <summary>
/// Compact popup window listing pending elevated-action approvals.
/// </summary>
public partial class ApprovalPopupWindow : Window
{
    /// <summary>
    /// Static brushes shared by every popup instance, so rebuilding all cards on each refresh
    /// creates no new brush objects.
    /// </summary>
    private static readonly IBrush CardBackground = SolidColorBrush.Parse("#27272A");
    private static readonly IBrush CardBorder = SolidColorBrush.Parse("#3F3F46");
    private static readonly IBrush TextPrimary = SolidColorBrush.Parse("#E4E4E7");
    private static readonly IBrush TextSecondary = SolidColorBrush.Parse("#A1A1AA");
    private static readonly IBrush TextMuted = SolidColorBrush.Parse("#71717A");
    private static readonly IBrush ToolNameBrush = SolidColorBrush.Parse("#C4B5FD");
    private static readonly IBrush ApproveBackground = SolidColorBrush.Parse("#059669");
    private static readonly IBrush DenyBorder = SolidColorBrush.Parse("#EF4444");
    private static readonly IBrush BadgeBackground = SolidColorBrush.Parse("#4F46E5");

    /// <summary>
    /// Source of the pending snapshot and target of every decision call. The parameterless
    /// constructor leaves it unassigned, so only an instance built with a poller can refresh or
    /// decide.
    /// </summary>
    private readonly ApprovalPollingService _poller;

    /// <summary>One-time fresh-read gate protecting approval-decision buttons against the
    /// render-to-click clickjacking race.</summary>
    private readonly ApprovalArmingGate _arming = new();

    /// <summary>Fires with the dashboard path (e.g. "/admin/approvals") when the user clicks "Open full dashboard".</summary>
    public event Action<string>? DashboardRequested;

    /// <summary>Fires when the user picks a service to restart from the Processes section.</summary>
    public event Action<ServiceRestartAction>? RestartRequested;

    /// <summary>
    /// Parameterless constructor (kept for design-time / XAML preview).
    /// Pass an ApprovalPollingService for live data.
    /// </summary>
    public ApprovalPopupWindow()
    {
        InitializeComponent();
        // Losing focus hides the popup, so clicking anywhere else closes it the way a tray menu
        // closes.
        Deactivated += OnWindowDeactivated;
    }

    public ApprovalPopupWindow(ApprovalPollingService poller)
    {
        _poller = poller;
        InitializeComponent();
        Deactivated += OnWindowDeactivated;
    }

    public void RefreshApprovals()
    {
        // The list is rebuilt from scratch on every refresh, so cards and click handlers from the
        // previous snapshot are detached rather than updated in place.
        CardList.Children.Clear();
        // The snapshot is read once here, so the badge count, the gate sync and the cards below
        // all describe the same set of rows.
        var pending = _poller.CurrentPending;

        // With three pending rows the badge shows "3". With none it is hidden rather than showing
        // "0".
        if (pending.Count > 0)
        {
            BadgePanel.IsVisible = true;
            BadgeText.Text = pending.Count.ToString();
        }
        else
        {
            BadgePanel.IsVisible = false;
        }

        // Fresh-read gate: re-render a decision only when its key changes;
        // a poll returning identical pending rows must not wipe arming in-flight.
        _arming.SyncRenderedDecisions(pending.Select(a =>
            ApprovalArmingGate.DecisionKey(a.ApprovalId, a.CanonicalActionHash)));

        // The gate sync above runs before this early return, so an empty poll still passes an
        // empty key set to the gate.
        if (pending.Count == 0)
        {
            var empty = new TextBlock
            {
                Text = "No pending approvals",
                Foreground = TextMuted,
                FontSize = 13,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 40, 0, 0),
            };
            CardList.Children.Add(empty);
            return;
        }

        // Cards appear in the order the poller's collection enumerates them.
        foreach (var approval in pending)
        {
            CardList.Children.Add(BuildCard(approval));
        }
    }

    /// <summary>
    /// Picks one of three lanes per card: a grant request when AccessGrant is set, exec when Tool
    /// is exactly "Process" (ordinal), otherwise generic tool.action. The header and context check
    /// the grant first, but the button row checks exec first. An exec row that also carries a grant
    /// therefore shows grant text with exec buttons.
    /// </summary>
    private Border BuildCard(ApprovalSummary approval)
    {
        var card = new Border
        {
            Background = CardBackground,
            BorderBrush = CardBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 12),
        };

        var stack = new StackPanel { Spacing = 6 };

        var grant = approval.AccessGrant;
        // Exec grants mirror the grant lane: a kind-branched action verb plus a program
        // + arguments view.
        bool isExec = string.Equals(approval.Tool, "Process", StringComparison.Ordinal);

        // ── Header row: tool + action (left) and time-ago (right) ──────
        var headerRow = new DockPanel();

        // The timestamp is docked right and added before the title, so the title, as the last
        // DockPanel child, fills the remaining width and is the one trimmed with an ellipsis.
        var timeAgo = new TextBlock
        {
            Text = FormatTimeAgo(approval.RequestedAt),
            Foreground = TextMuted,
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
        };
        DockPanel.SetDock(timeAgo, Dock.Right);
        headerRow.Children.Add(timeAgo);

        // Generic example: Tool "Mail" and Action "Send" give the header "Mail.Send". A grant of
        // kind "NetworkHost" gives "Agent wants to access a new host", and any other kind says
        // "folder".
        var toolName = new TextBlock
        {
            // Grant-kind branching: grant requests name the kind of
            // resource, exec requests a command, everything else tool.action.
            Text = grant is not null
                ? "Agent wants to access a new " + GrantResourceNoun(grant.Kind)
                : isExec ? "Agent wants to run a command" : approval.Tool + "." + approval.Action,
            Foreground = ToolNameBrush,
            FontWeight = FontWeight.SemiBold,
            FontSize = 13,
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
        };
        headerRow.Children.Add(toolName);

        stack.Children.Add(headerRow);

        // ── Context line(s) ─────────────────────────────────────────────
        if (grant is not null)
        {
            // The host/folder being requested — the user's whole decision context.
            stack.Children.Add(new TextBlock
            {
                Text = grant.Target,
                Foreground = TextPrimary,
                FontSize = 12,
                FontFamily = new FontFamily("Cascadia Mono, Consolas, monospace"),
                TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                MaxLines = 1,
            });

            // A redirect-pinned host names where the agent tried to go first.
            if (approval.Arguments.TryGetValue("redirected_from", out var redirectedFrom)
                && !string.IsNullOrWhiteSpace(redirectedFrom))
            {
                // Shown only when the arguments carry a non-blank "redirected_from" value, so
                // ordinary grant requests get just the target line.
                stack.Children.Add(new TextBlock
                {
                    Text = "The fetch of " + redirectedFrom + " was redirected here. Allowing "
                         + "this host resumes it.",
                    Foreground = TextMuted,
                    FontSize = 11,
                    TextWrapping = TextWrapping.Wrap,
                    MaxLines = 2,
                });
            }
        }
        else if (isExec)
        {
            BuildExecBody(stack, approval);
        }
        else
        {
            // The generic lane shows at most the first three arguments in dictionary enumeration
            // order. With five arguments, the last two are dropped with no marker.
            int shown = 0;
            foreach (var kv in approval.Arguments)
            {
                if (shown >= 3) break;
                var argLine = new TextBlock
                {
                    Text = $"{kv.Key}: {kv.Value}",
                    Foreground = TextSecondary,
                    FontSize = 11,
                    FontFamily = new FontFamily("Cascadia Mono, Consolas, monospace"),
                    TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                    MaxLines = 1,
                };
                stack.Children.Add(argLine);
                shown++;
            }
        }

        // ── Button row — wrapped so Approve/Whitelist/Deny never clip ───
        var buttonRow = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 6, 0, 0),
        };

        // Copied into locals so every click closure sends the id and hash this card was rendered
        // with, even if the approval object changes later.
        var approvalId = approval.ApprovalId;
        var hash = approval.CanonicalActionHash;
        // All buttons on one card share this key, so the gate treats them as a single decision.
        var decisionKey = ApprovalArmingGate.DecisionKey(approvalId, hash);

        if (isExec)
        {
            BuildExecButtons(buttonRow, approval, approvalId, hash, decisionKey);
        }
        else if (grant is null)
        {
            // Approve-once (default)
            var approveBtn = MakeFilledButton("Approve", ApproveBackground);
            // Every decision handler follows the same order: gate check, disable, await the
            // poller, rebuild. Disabling before the await stops a second click from sending a
            // duplicate decision while the call is in flight.
            approveBtn.Click += async (_, _) =>
            {
                // A click the gate rejects does nothing: no call is made and the button stays
                // enabled.
                if (!_arming.TryHonourClick(decisionKey)) return;
                approveBtn.IsEnabled = false;
                await _poller.ApproveAsync(approvalId, hash);
                // Runs after the await, on the UI context captured by the click handler, so
                // rebuilding the controls here stays on the UI thread.
                RefreshAfterAction();
            };
            // This only dims the button. The TryHonourClick check in the handler still guards
            // clicks that arrive before the timer re-enables it.
            ArmWhenReady(approveBtn, decisionKey);
            buttonRow.Children.Add(approveBtn);
        }
        else
        {
            // Grant decisions: Whitelist persists a
            // manual-only grant ("Always allow writes here" audits but creates
            // no rule, so "Whitelist" is its enabling analog).
            var whitelistBtn = MakeFilledButton("Whitelist", ApproveBackground);
            whitelistBtn.Click += async (_, _) =>
            {
                if (!_arming.TryHonourClick(decisionKey)) return;
                whitelistBtn.IsEnabled = false;
                // "Persist" turns the grant approval into a stored grant instead of a one-time
                // approval.
                await _poller.ApproveAsync(approvalId, hash, "Persist");
                RefreshAfterAction();
            };
            ArmWhenReady(whitelistBtn, decisionKey);
            buttonRow.Children.Add(whitelistBtn);

            // This extra button appears only when the row's offered workspace tiers include
            // "always-allow-writes". A null tier list hides it.
            if (approval.WorkspaceGrantTiers is { } wgTiers
                && wgTiers.Contains("always-allow-writes"))
            {
                var alwaysBtn = MakeOutlinedButton("Always allow writes here", ApproveBackground);
                alwaysBtn.Click += async (_, _) =>
                {
                    if (!_arming.TryHonourClick(decisionKey)) return;
                    alwaysBtn.IsEnabled = false;
                    // Passes null for the fourth parameter and "AlwaysAllowWrites" as the fifth,
                    // the tier that separates this button from plain Whitelist.
                    await _poller.ApproveAsync(approvalId, hash, "Persist", null, "AlwaysAllowWrites");
                    RefreshAfterAction();
                };
                ArmWhenReady(alwaysBtn, decisionKey);
                buttonRow.Children.Add(alwaysBtn);
            }
        }

        // Deny — outlined
        var denyBtn = MakeOutlinedButton("Deny", DenyBorder);
        // Deny is added in every lane, so each card offers at least one decision even when no
        // approve tier is offered.
        denyBtn.Click += async (_, _) =>
        {
            if (!_arming.TryHonourClick(decisionKey)) return;
            denyBtn.IsEnabled = false;
            await _poller.DenyAsync(approvalId, hash);
            RefreshAfterAction();
        };
        ArmWhenReady(denyBtn, decisionKey);
        buttonRow.Children.Add(denyBtn);

        stack.Children.Add(buttonRow);
        card.Child = stack;
        return card;
    }

    /// <summary>Exec body: program identity (basename + sha256
    /// prefix — never the full path) and the frozen argv the agent wants to run.</summary>
    private void BuildExecBody(StackPanel stack, ApprovalSummary approval)
    {
        // A missing key leaves the out value null, and each value below has its own fallback:
        // "(unknown)", "(none)", or a hidden line.
        approval.Arguments.TryGetValue("program", out var program);
        approval.Arguments.TryGetValue("programHash", out var programHash);
        approval.Arguments.TryGetValue("cwd", out var cwd);
        approval.Arguments.TryGetValue("args", out var argsJson);

        stack.Children.Add(ExecLabel("PROGRAM"));
        stack.Children.Add(ExecMono(program ?? "(unknown)", maxLines: 2));
        if (!string.IsNullOrWhiteSpace(programHash))
        {
            // A 64-character hex digest shows its first 16 characters followed by "…". A value of
            // 16 characters or fewer is shown whole.
            var hashPrefix = programHash.Length > 16 ? programHash[..16] + "…" : programHash;
            stack.Children.Add(ExecMono("sha256 " + hashPrefix, muted: true));
        }

        stack.Children.Add(ExecLabel("ARGUMENTS"));
        // Expects a JSON array of strings. For example, ["-v","a b"] gives two bullet lines, and
        // "a b" stays one argument because no whitespace splitting happens.
        var args = ParseArgs(argsJson);
        if (args.Count == 0)
        {
            stack.Children.Add(ExecMono("(none)", muted: true));
        }
        else
        {
            foreach (var arg in args)
            {
                stack.Children.Add(ExecMono("• " + arg));
            }
        }

        if (!string.IsNullOrWhiteSpace(cwd))
        {
            stack.Children.Add(ExecLabel("IN"));
            stack.Children.Add(ExecMono(cwd!, maxLines: 2));
        }

        // The interpreter note appears only when a tier list exists and lacks "binary". A null
        // tier list shows no note, even though BuildExecButtons then offers only "Run once".
        if (approval.ExecGrantTiers is { } tiers && !tiers.Contains("binary"))
        {
            stack.Children.Add(new TextBlock
            {
                Text = "“Always this binary” is unavailable: this is an interpreter/shell (any args = arbitrary code).",
                Foreground = TextMuted,
                FontSize = 10,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0),
            });
        }
    }

    private static List<string> ParseArgs(string? argsJson)
    {
        // Blank input, a JSON null and any parse failure all yield an empty list, so malformed
        // args render as "(none)" instead of throwing while a card is built.
        if (string.IsNullOrWhiteSpace(argsJson)) return new List<string>();
        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<List<string>>(argsJson) ?? new List<string>();
        }
        catch
        {
            return new List<string>();
        }
    }

    /// <summary>
    /// Small muted section heading. Its top margin separates the PROGRAM, ARGUMENTS and IN groups
    /// inside the card's stack.
    /// </summary>
    private static TextBlock ExecLabel(string text) => new()
    {
        Text = text,
        Foreground = TextMuted,
        FontSize = 9,
        FontWeight = FontWeight.SemiBold,
        Margin = new Thickness(0, 4, 0, 0),
    };

    /// <summary>
    /// With maxLines of 1 the text stays on one line and is ellipsis-trimmed. A larger maxLines
    /// wraps up to that many lines before trimming.
    /// </summary>
    private static TextBlock ExecMono(string text, bool muted = false, int maxLines = 1) => new()
    {
        Text = text,
        Foreground = muted ? TextMuted : TextPrimary,
        FontSize = 11,
        FontFamily = new FontFamily("Cascadia Mono, Consolas, monospace"),
        TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
        TextWrapping = maxLines > 1 ? TextWrapping.Wrap : TextWrapping.NoWrap,
        MaxLines = maxLines,
    };

    /// <summary>Exec-lane buttons per the offered scopes: once / exact-argv / binary.</summary>
    private void BuildExecButtons(
        WrapPanel buttonRow,
        ApprovalSummary approval,
        string approvalId,
        string hash,
        string decisionKey)
    {
        // A null tier list falls back to run-once only. A non-null list naming none of the three
        // tiers leaves only Deny on the card.
        var tiers = approval.ExecGrantTiers ?? new[] { "once" };

        if (tiers.Contains("once"))
        {
            var runOnceBtn = MakeFilledButton("Run once", ApproveBackground);
            runOnceBtn.Click += async (_, _) =>
            {
                if (!_arming.TryHonourClick(decisionKey)) return;
                runOnceBtn.IsEnabled = false;
                await _poller.ApproveAsync(approvalId, hash);
                RefreshAfterAction();
            };
            ArmWhenReady(runOnceBtn, decisionKey);
            buttonRow.Children.Add(runOnceBtn);
        }

        if (tiers.Contains("exact-argv"))
        {
            var exactArgvBtn = MakeOutlinedButton("Always this argv", ApproveBackground);
            exactArgvBtn.Click += async (_, _) =>
            {
                if (!_arming.TryHonourClick(decisionKey)) return;
                exactArgvBtn.IsEnabled = false;
                // "ExactArgv" versus "AnyArgs" below is the only difference between the two
                // persistent exec approvals. Both use "Persist".
                await _poller.ApproveAsync(approvalId, hash, "Persist", processTier: "ExactArgv");
                RefreshAfterAction();
            };
            ArmWhenReady(exactArgvBtn, decisionKey);
            buttonRow.Children.Add(exactArgvBtn);
        }

        if (tiers.Contains("binary"))
        {
            var binaryBtn = MakeOutlinedButton("Always this binary", ApproveBackground);
            binaryBtn.Click += async (_, _) =>
            {
                if (!_arming.TryHonourClick(decisionKey)) return;
                binaryBtn.IsEnabled = false;
                await _poller.ApproveAsync(approvalId, hash, "Persist", processTier: "AnyArgs");
                RefreshAfterAction();
            };
            ArmWhenReady(binaryBtn, decisionKey);
            buttonRow.Children.Add(binaryBtn);
        }
    }

    /// <summary>Single-shot timer gating button clicks for the fresh-read window:
    /// the button re-enables when arming elapses.</summary>
    private void ArmWhenReady(Button button, string decisionKey)
    {
        // A zero or negative remaining delay leaves the button enabled at full opacity, with no
        // timer.
        var remaining = _arming.RemainingDelay(decisionKey);
        if (remaining <= TimeSpan.Zero) return;
        button.IsEnabled = false;
        button.Opacity = UnarmedOpacity;
        // DispatcherTimer runs the callback on the UI dispatcher, where control properties can be
        // set. If a refresh discards the card first, the callback only re-enables a detached
        // button.
        DispatcherTimer.RunOnce(() =>
        {
            button.IsEnabled = true;
            button.Opacity = 1.0;
        }, remaining);
    }

    /// <summary>
    /// Dimming level for a button still inside its arming delay. The timer restores it to 1.0.
    /// </summary>
    private const double UnarmedOpacity = 0.45;

    /// <summary>Singular noun of a grant kind for the modal sentence.</summary>
    private static string GrantResourceNoun(string kind) =>
        string.Equals(kind, "NetworkHost", StringComparison.Ordinal) ? "host" : "folder";

    /// <summary>
    /// The right and bottom margins space buttons both along a WrapPanel row and between wrapped
    /// rows.
    /// </summary>
    private static Button MakeFilledButton(string text, IBrush background)
    {
        return new Button
        {
            Content = text,
            Background = background,
            Foreground = Brushes.White,
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            Padding = new Thickness(14, 6),
            CornerRadius = new CornerRadius(6),
            Margin = new Thickness(0, 0, 8, 6),
        };
    }

    private static Button MakeOutlinedButton(string text, IBrush accent)
    {
        return new Button
        {
            Content = text,
            Background = Brushes.Transparent,
            Foreground = accent,
            BorderBrush = accent,
            BorderThickness = new Thickness(1),
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            Padding = new Thickness(14, 6),
            CornerRadius = new CornerRadius(6),
            Margin = new Thickness(0, 0, 8, 6),
        };
    }

    /// <summary>
    /// The window hides only if the poller's snapshot is empty after the rebuild, so how fast the
    /// decided row disappears depends on CurrentPending.
    /// </summary>
    private void RefreshAfterAction()
    {
        RefreshApprovals();
        if (_poller.CurrentPending.Count == 0)
        {
            Hide();
        }
    }

    // ─────────────────────────────────────────────────────────────────
    // Processes section — transient-failure remediation
    // ─────────────────────────────────────────────────────────────────

    private void OnRestartGatewayClick(object? sender, RoutedEventArgs e)
        => RestartRequested?.Invoke(ServiceRestartAction.Gateway);

    /// <summary>
    /// The restart handlers only raise RestartRequested with the matching action. The window itself
    /// restarts nothing.
    /// </summary>
    private void OnRestartExecutorClick(object? sender, RoutedEventArgs e)
        => RestartRequested?.Invoke(ServiceRestartAction.Executor);

    private void OnRestartMcpBridgeClick(object? sender, RoutedEventArgs e)
        => RestartRequested?.Invoke(ServiceRestartAction.McpBridge);

    private void OnRestartAllClick(object? sender, RoutedEventArgs e)
        => RestartRequested?.Invoke(ServiceRestartAction.All);

    /// <summary>Disables the whole Processes section while a restart is in flight, so the
    /// Gateway/Executor control plane is unreachable mid-bounce and a second action
    /// can't be triggered re-entrantly.</summary>
    public void SetProcessesEnabled(bool enabled)
    {
        // The null check lets hosts call this even when the named section control is not set.
        if (ProcessesSection is not null)
        {
            ProcessesSection.IsEnabled = enabled;
        }
    }

    private void OnDismissClick(object? sender, RoutedEventArgs e)
    {
        Hide();
    }

    private void OnOpenDashboardClick(object? sender, RoutedEventArgs e)
    {
        // The path is fixed, and the popup hides right after raising the event, whether or not any
        // handler is attached.
        DashboardRequested?.Invoke("/admin/approvals");
        Hide();
    }

    private void OnWindowDeactivated(object? sender, EventArgs e)
    {
        // Hides on every deactivation, including when focus moves to a window this popup opened.
        Hide();
    }

    /// <summary>
    /// The count is truncated, not rounded: 45 s gives "just now", 150 s gives "2m ago", 5400 s
    /// gives "1h ago", and 30 h gives "1d ago". A future timestamp gives negative elapsed time and
    /// reads "just now".
    /// </summary>
    private static string FormatTimeAgo(DateTimeOffset requestedAt)
    {
        var elapsed = DateTimeOffset.UtcNow - requestedAt;
        if (elapsed.TotalSeconds < 60) return "just now";
        if (elapsed.TotalMinutes < 60) return $"{(int)elapsed.TotalMinutes}m ago";
        if (elapsed.TotalHours < 24) return $"{(int)elapsed.TotalHours}h ago";
        return $"{(int)elapsed.TotalDays}d ago";
    }
}
