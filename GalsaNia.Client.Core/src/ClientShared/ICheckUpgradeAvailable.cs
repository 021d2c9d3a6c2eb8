using System.ServiceModel;

namespace GalsaNia.ClientShared
{
	/// <summary>
	/// Asks the client to send its inventory to a server (CheckSIMUpgrade calls it on the client's named pipe).
	/// </summary>
	[ServiceContract(Namespace="http://GalsaNia.2.0")]
	public interface ICheckUpgradeAvailable
	{
		[OperationContract(IsOneWay = true)]
		void Refresh(string serverAddress);
	}
}
