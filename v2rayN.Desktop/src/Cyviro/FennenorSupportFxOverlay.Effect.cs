using ServiceLib.Fennenor.Account;

namespace v2rayN.Desktop.Views;

public sealed partial class FennenorSupportFxOverlay
{
    /// <summary>Play the chat's current effect; null (no effect, or the chat hidden) stops.</summary>
    public void Play(FennenorSupportEffectPlay? effect)
    {
        if (effect is null) { Stop(); return; }
        Play(effect.Id, effect.Kind);
    }
}
