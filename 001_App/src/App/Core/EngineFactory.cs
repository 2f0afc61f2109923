/*
 * Reports the remote engine as disabled; requesting the remote service always throws a translated
 * error.
 */
using App.Icons;

namespace App.Core;

internal static class EngineFactory
{
    public const bool IsRemoteEnabled = false;

    public static JallaNex.Decompiler.Service.Contract.IDecompilerService GetRemoteService()
    {
        throw new System.InvalidOperationException(Localizer.Translate("engine.remote.required"));
    }
}
