/*
 * Holds one action of a given type for a product on a named machine; the constructor sets all
 * three properties, which stay settable afterwards.
 */
namespace GalsaNia.Shared
{
    public class ClientAction
    {
        public string MachineName { get; set; }
        public ClientActionType ActionType { get; set; }
        public string ProductId { get; set; }

        public ClientAction(string machineName, ClientActionType actionType, string productId)
        {
            MachineName = machineName;
            ActionType = actionType;
            ProductId = productId;
        }
    }
}
