/*
 * Three chat message roles; the zero default of an unset value is User.
 */
namespace NorvaNo.Contracts.Chat;

public enum ChatMessageRole
{
    User,

    Assistant,

    System,
}
