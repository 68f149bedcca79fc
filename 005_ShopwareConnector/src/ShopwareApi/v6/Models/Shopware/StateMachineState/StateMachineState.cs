/*
 * State entity with a display name and a technical name.
 */
namespace ShopwareConnector.ShopwareApi.v6.Models.Shopware.StateMachineState
{
    public class StateMachineState : BaseWithId
    {
        public string name { get; set; }
        public string technicalName { get; set; }
    }
}
