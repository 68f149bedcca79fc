/*
 * State machine state API resource; inherited BaseResource calls target the state-machine-state
 * endpoint.
 */
using ShopwareConnector.ShopwareApi.v6.Models.Shopware.StateMachineState;

namespace ShopwareConnector.ShopwareApi.v6.Resources.Shopware {
    public class StateMachineState : BaseResource<Models.Shopware.StateMachineState.StateMachineState> {
        public StateMachineState(ApiClient client) : base(client) {
            this.resourceUrl = "state-machine-state";
        }
    }
}
