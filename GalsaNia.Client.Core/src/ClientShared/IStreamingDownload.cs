using System;
using System.IO;
using System.ServiceModel;

namespace GalsaNia.ClientShared
{
	/// <summary>
	/// The server's streamed download of an upgrade's installer.
	/// </summary>
	[ServiceContract(Namespace="http://GalsaNia.2.0")]
	public interface IStreamingDownload
	{
		[OperationContract]
		Stream Download(Guid upgradeId);
	}
}
