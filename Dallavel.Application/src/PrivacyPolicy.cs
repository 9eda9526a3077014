/*
 * Gates outbound model calls on a local-only setting that is read fresh on each check. When the
 * setting is on and a non-local target is requested, it throws CloudBlockedException with a
 * bilingual message.
 */
namespace Dallavel.Application;

using Dallavel.Core.Logic;

/// <summary>
/// Single chokepoint for the local-first rule: while local-only mode is on,
/// calls to any endpoint that is not local are blocked.
/// </summary>
public sealed class PrivacyPolicy
{
    private readonly Func<bool> _localOnly;
    public PrivacyPolicy(Func<bool> localOnly) => _localOnly = localOnly;
    public bool LocalOnly => _localOnly();

    public void AssertCloudAllowed(string endpointOrProvider)
    {
        if (!LocalOnly) return;
        if (IsLocalEndpoint(endpointOrProvider)) return;
        throw new CloudBlockedException(
            Bilingual.Pick($"本地模式已开启，云端调用被阻止（{endpointOrProvider}）。可在 设置→隐私 关闭。",
                           $"Local-only mode is on, so the cloud call was blocked ({endpointOrProvider}). Turn it off in Settings → Privacy."));
    }

    public static bool IsLocalEndpoint(string endpointOrProvider)
    {
        if (endpointOrProvider.Equals("ollama", StringComparison.OrdinalIgnoreCase)) return true;
        return Uri.TryCreate(endpointOrProvider, UriKind.Absolute, out var u)
               && (u.Scheme == "http" || u.Scheme == "https")
               && u.IsLoopback;
    }
}

public sealed class CloudBlockedException : Exception
{
    public CloudBlockedException(string message) : base(message) { }
}
