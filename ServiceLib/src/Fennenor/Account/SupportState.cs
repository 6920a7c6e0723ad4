using System.Collections.Generic;
using ServiceLib.Fennenor.Account.Models;

namespace ServiceLib.Fennenor.Account;

/// <summary>
/// Снимок состояния окна поддержки.
/// </summary>
public sealed record FennenorSupportChatState(
    IReadOnlyList<SupportMessage> Messages,
    bool IsLoading,
    bool IsLoadingHistory,
    bool HasMoreHistory,
    bool IsSending,
    bool IsSendingQuickReply,
    string? Error,
    bool ShowTelegramFallback,
    FennenorSupportEffectPlay? Effect = null)
{
    /// <summary>
    /// Starting state of an empty chat. HasMoreHistory starts true so the first history request is
    /// made before any page has said whether older messages exist; Effect stays null until a reply
    /// brings an effect to play.
    /// </summary>
    public static readonly FennenorSupportChatState Initial = new(
        Messages: [],
        IsLoading: false,
        IsLoadingHistory: false,
        HasMoreHistory: true,
        IsSending: false,
        IsSendingQuickReply: false,
        Error: null,
        ShowTelegramFallback: false);
}

/// <summary>
/// Эффект, который нужно проиграть для сообщения поддержки: <see cref="Id"/> — номер эффекта,
/// <see cref="Kind"/> — его вид.
/// </summary>
public sealed record FennenorSupportEffectPlay(long Id, string Kind);
