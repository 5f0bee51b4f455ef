using Calmebex.Protection;

namespace Calmebex.ProtectionBroker;

/// <summary>
/// A linha de comando do broker: exatamente <c>enable --user-sid SID</c>,
/// <c>disable [--user-sid SID]</c> ou <c>extend [--user-sid SID]</c>.
/// </summary>
public sealed record BrokerCommand(BrokerAction Action, string? UserSid)
{
    /// <summary>Null for anything else. Whether the SID is valid is the engine's check.</summary>
    public static BrokerCommand? Parse(IReadOnlyList<string> args)
    {
        if (args.Count is not (1 or 3))
        {
            return null;
        }

        BrokerAction? action = args[0] switch
        {
            "enable" => BrokerAction.Enable,
            "disable" => BrokerAction.Disable,
            "extend" => BrokerAction.Extend,
            _ => null,
        };
        if (action is null || (args.Count == 3 && args[1] != "--user-sid"))
        {
            return null;
        }

        var sid = args.Count == 3 ? args[2] : null;
        return action == BrokerAction.Enable && sid is null ? null : new BrokerCommand(action.Value, sid);
    }
}
