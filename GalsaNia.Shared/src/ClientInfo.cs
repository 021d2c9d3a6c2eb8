/*
 * Describes one client machine and the products installed on it, and can be serialized both by
 * data contract and by the classic serializer. The parameterless constructor starts with an empty
 * name, offline and an empty inventory, and GetProduct searches that inventory.
 */
using System;
using System.Runtime.Serialization;

namespace GalsaNia.Shared
{
    [Serializable]
    [DataContract(Namespace = "http://GalsaNia.2.0")]
    public class ClientInfo
    {
        private string machineName;
        /// <summary>
        /// Marking the field NonSerialized drops the online flag from classic serialization, while
        /// the DataMember on IsOnline still carries it in data-contract serialization.
        /// </summary>
        [NonSerialized]
        private bool isOnline;

        public ClientInfo()
        {
            MachineName = String.Empty;
            IsOnline = false;
            Inventory = new InstalledProduct[0];
        }

        [DataMember]
        public string MachineName
        {
            get { return machineName; }
            set { machineName = value; }
        }

        [DataMember]
        public bool IsOnline
        {
            get { return isOnline; }
            set { isOnline = value; }
        }

        [DataMember]
        public InstalledProduct[] Inventory { get; set; }

        /// <summary>
        /// Finds a product by guid.
        /// </summary>
        /// <param name="productId">Product Id</param>
        /// <param name="product">Out InstalledProduct</param>
        /// <returns>True if found, false if not, with out product = null</returns>
        public bool GetProduct(string productId, out InstalledProduct product)
        {
            if (Inventory == null)
            {
                product = null;
                return false;
            }

            // Compares ignoring case and returns the first match, so "ABC" finds a product whose
            // ProductId is "abc"; when ids repeat, later entries are never returned.
            foreach (var prod in Inventory)
            {
                if (String.Compare(prod.ProductId, productId, true) == 0)
                {
                    product = prod;
                    return true;
                }
            }

            product = null;
            return false;
        }
    }
}
