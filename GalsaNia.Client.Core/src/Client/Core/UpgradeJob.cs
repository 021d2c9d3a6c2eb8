/*
 * Holds one upgrade: a ClientDownloadInfo product and its installer string.
 */
using GalsaNia.Shared;

namespace GalsaNia.Client.Core
{
	public class UpgradeJob
	{
		public ClientDownloadInfo Product { get; set; }
		public string Installer { get; set; }
	}
}
