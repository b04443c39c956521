/*
 * Exposes the client's two calls as read-only MCP tools, each passing its arguments straight
 * through and returning the API's text unchanged. The client parameter has the type registered as
 * a singleton at startup.
 */
using System.ComponentModel;
using System.Threading;
using NorvaNo.Integrations.AgentMailBridge;
using ModelContextProtocol.Server;

namespace NorvaNo.Integrations.AgentMailBridge.Tools;

[McpServerToolType]
public class AgentMailTools
{
    [McpServerTool(
        Name = "agentmail_list_messages",
        ReadOnly = true)]
    [Description("List recent messages in an AgentMail inbox.")]
    public static async Task<string> ListMessages(
        AgentMailClient client,
        [Description("Optional inbox identifier. Omit to list across the default inbox.")]
        string? inbox = null,
        [Description("Maximum number of messages to return (default 20).")]
        int? limit = 20,
        CancellationToken cancellationToken = default)
    {
        // An explicit null limit becomes 20 here. Zero or a negative value passes through, and the
        // client then omits it, leaving the count to the server.
        return await client.ListMessagesAsync(inbox, limit ?? 20, cancellationToken)
            .ConfigureAwait(false);
    }

    [McpServerTool(
        Name = "agentmail_read_message",
        ReadOnly = true)]
    [Description("Read the full body of a single AgentMail message by id.")]
    public static async Task<string> ReadMessage(
        AgentMailClient client,
        [Description("The message id.")]
        string messageId,
        CancellationToken cancellationToken)
    {
        // A blank id throws ArgumentException inside the client before any request is sent.
        return await client.ReadMessageAsync(messageId, cancellationToken)
            .ConfigureAwait(false);
    }
}
