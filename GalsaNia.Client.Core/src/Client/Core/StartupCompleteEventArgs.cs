/*
 * Event data carrying a managed-product count once startup completes.
 */
using System;

namespace GalsaNia.Client.Core
{
	public class StartupCompleteEventArgs : EventArgs
	{
		public int ManagedProductsCount { get; set; }
	}
}
