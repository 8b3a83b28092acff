/*
 * Turns the controller's OnUpdate event into two read-only properties that follow the latest
 * PolicyResponse. Each property starts from the controller's current policy, so it has a value
 * before any update arrives. Each later update replaces both values.
 */
using System.Reactive.Linq;
using ALTEVEL.Core.Models.Entity.Response;
using Reactive.Bindings;

namespace ALTEVEL.Core.Models.Domain.Entity
{
    /// <summary>
    /// ClientPolicyController のポリシーを監視可能な値として公開する。
    /// </summary>
    public class ObservablePolicyStatus
    {
        public ReadOnlyReactivePropertySlim<bool> UseForceVpn { get; }

        /// <summary>
        /// The machine's global address is in the policy's excluded list.
        /// </summary>
        public ReadOnlyReactivePropertySlim<bool> IsExcludedGlobalIpFromForcedVpn { get; }

        public ObservablePolicyStatus(ClientPolicyController controller)
        {
            // Each update carries a whole PolicyResponse, and each property selects its own flag
            // from it.
            var updates = Observable.FromEvent<PolicyResponse>(h => controller.OnUpdate += h, h => controller.OnUpdate -= h);
            UseForceVpn = updates.Select(x => x.UseForceVpn)
                .ToReadOnlyReactivePropertySlim(controller.Policy.PolicyResponse.UseForceVpn);
            IsExcludedGlobalIpFromForcedVpn = updates.Select(x => x.IsExcludedGlobalIp)
                .ToReadOnlyReactivePropertySlim(controller.Policy.PolicyResponse.IsExcludedGlobalIp);
        }
    }
}
