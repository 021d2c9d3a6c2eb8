using System.ServiceModel;
using GalsaNia.Shared;

namespace GalsaNia.ClientShared
{
	/// <summary>
	/// What the management server calls on the client.
	/// </summary>
	[ServiceContract(Namespace="http://GalsaNia.2.0")]
	public interface IServerCallbackService
	{
		[OperationContract(IsOneWay = true)]
		void Ping(string comment);

		[OperationContract(IsOneWay = true)]
		void Acknowledge(string comment);

		[OperationContract(IsOneWay = true)]
		void Refresh();

		[OperationContract(IsOneWay = true)]
		void Message(string message);

		[OperationContract(IsOneWay = true)]
		void RefreshProduct(string productName);

		[OperationContract(IsOneWay = true)]
		void UpgradePending(Product product);

		[OperationContract(IsOneWay = true)]
		void UpgradeRequired(ClientDownloadInfo product);

		[OperationContract(IsOneWay = true)]
		void NoUpgradeRequired(string productId, string serverSupportedVersion, string clientInstalledVersion);

		[OperationContract(IsOneWay = true)]
		void Restart();

		[OperationContract(IsOneWay = true)]
		void CloseProduct(string productId);

		[OperationContract(IsOneWay = true)]
		void Monitor(string[] productIds, bool monitorProducts);
	}
}
