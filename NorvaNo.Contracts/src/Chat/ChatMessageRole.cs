/*
 * Chat message roles; an unset value reads as User, the zero member.
 */
namespace NorvaNo.Contracts.Chat;

public enum ChatMessageRole { User, Assistant, System }
