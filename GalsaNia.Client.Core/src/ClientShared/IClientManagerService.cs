/*
 * Declares the WCF contract through which a client reports to a manager service: pings and
 * acknowledgements with a SimState, a disconnect notice, the full product inventory,
 * single-product changes, install status and log events. Every operation is one-way, so the caller
 * gets no reply and no service fault back. Each operation is declared twice, once as a blocking
 * call and once as a Begin/End pair in the asynchronous pattern, which WCF maps to the same
 * operation, so a caller may use either form.
 */
using System.ServiceModel;
using GalsaNia.Shared;

namespace GalsaNia.ClientShared
{
	[ServiceContract(Namespace="http://GalsaNia.2.0")]
	public interface IClientManagerService
	{
		/// <summary>
		/// Being one-way, the call returns without waiting for the service to process it, and no
		/// result or error comes back.
		/// </summary>
		[OperationContract(IsOneWay = true)]
		void Ping(string machineName, SimState state);
		[OperationContract(IsOneWay = true, AsyncPattern = true)]
		System.IAsyncResult BeginPing(string machineName, SimState state, System.AsyncCallback callback, object asyncState);
		/// <summary>
		/// End methods carry no OperationContract; WCF pairs EndPing with BeginPing by name, and
		/// calling it completes the asynchronous send.
		/// </summary>
		void EndPing(System.IAsyncResult result);

		[OperationContract(IsOneWay = true)]
		void Acknowledge(string machineName, SimState state);
		[OperationContract(IsOneWay = true, AsyncPattern = true)]
		System.IAsyncResult BeginAcknowledge(string machineName, SimState state, System.AsyncCallback callback, object asyncState);
		void EndAcknowledge(System.IAsyncResult result);

		[OperationContract(IsOneWay = true)]
		void Disconnecting(string machineName);
		[OperationContract(IsOneWay = true, AsyncPattern = true)]
		System.IAsyncResult BeginDisconnecting(string machineName, System.AsyncCallback callback, object asyncState);
		void EndDisconnecting(System.IAsyncResult result);

		/// <summary>
		/// Inventory sends the whole installed-product array, while InventoryChanged and
		/// ProductStatusChanged each send a single product.
		/// </summary>
		[OperationContract(IsOneWay = true)]
		void Inventory(string machineName, InstalledProduct[] inventory);
		[OperationContract(IsOneWay = true, AsyncPattern = true)]
		System.IAsyncResult BeginInventory(string machineName, InstalledProduct[] inventory, System.AsyncCallback callback, object asyncState);
		void EndInventory(System.IAsyncResult result);

		[OperationContract(IsOneWay = true)]
		void InventoryChanged(string machineName, InstalledProduct product);
		[OperationContract(IsOneWay = true, AsyncPattern = true)]
		System.IAsyncResult BeginInventoryChanged(string machineName, InstalledProduct product, System.AsyncCallback callback, object asyncState);
		void EndInventoryChanged(System.IAsyncResult result);

		[OperationContract(IsOneWay = true)]
		void ProductStatusChanged(string machineName, InstalledProduct product);
		[OperationContract(IsOneWay = true, AsyncPattern = true)]
		System.IAsyncResult BeginProductStatusChanged(string machineName, InstalledProduct product, System.AsyncCallback callback, object asyncState);
		void EndProductStatusChanged(System.IAsyncResult result);

		/// <summary>
		/// Unlike the other operations, InstallStatus takes no machineName, only a
		/// ClientUpgradeInfo.
		/// </summary>
		[OperationContract(IsOneWay = true)]
		void InstallStatus(ClientUpgradeInfo clientInfo);
		[OperationContract(IsOneWay = true, AsyncPattern = true)]
		System.IAsyncResult BeginInstallStatus(ClientUpgradeInfo clientInfo, System.AsyncCallback callback, object asyncState);
		void EndInstallStatus(System.IAsyncResult result);

		[OperationContract(IsOneWay = true)]
		void LogEvent(string machineName, string description);
		[OperationContract(IsOneWay = true, AsyncPattern = true)]
		System.IAsyncResult BeginLogEvent(string machineName, string description, System.AsyncCallback callback, object asyncState);
		void EndLogEvent(System.IAsyncResult result);
	}
}
