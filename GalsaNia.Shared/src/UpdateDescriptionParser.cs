namespace GalsaNia.Shared
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml;
    using System.Xml.Linq;

    /// <summary>
    /// Static parser class for update description file contents.
    /// </summary>
    public static class UpdateDescriptionParser
    {
        /// <summary>
        /// Parses the specified update description file name.
        /// </summary>
        /// <param name="fileName">Name of the file to parse.</param>
        /// <param name="result">Result from the operation.</param>
        /// <returns>Collection of upgrades read from description file.</returns>
        public static Upgrade[] Parse(string fileName, out string result)
        {
            List<Upgrade> upgradeList = new List<Upgrade>();

            if (!string.IsNullOrEmpty(fileName) && File.Exists(fileName))
            {
                try
                {
                    using (var reader = new StreamReader(fileName))
                    {
                        var settings = new XmlReaderSettings() { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };

                        XDocument doc;

                        using (var xmlReader = XmlReader.Create(reader, settings))
                        {
                            doc = XDocument.Load(xmlReader);
                        }

                        foreach (var package in GetPackages(doc))
                        {
                            var productName = GetProductName(package);

                            if (string.IsNullOrEmpty(productName))
                            {
                                continue;
                            }

                            var updateElement = GetUpdate(package);

                            if (updateElement == null)
                            {
                                continue;
                            }

                            var productVersion = GetAttribute(updateElement, "Version");

                            if (string.IsNullOrEmpty(productVersion))
                            {
                                continue;
                            }

                            var upgrade = new Upgrade()
                            {
                                ProductId = productName,
                                ProductVersion = productVersion,
                                FriendlyName = GetAttribute(updateElement, "UserFriendlyName"),
                                EmailSubject = GetAttribute(updateElement, "EmailSubject"),
                                Description = GetAttribute(updateElement, "Description"),
                                UpdateType = GetUpdateType(updateElement),
                                Urgency = GetUrgency(updateElement),
                                DownloadUrl = GetAttribute(updateElement, "DownloadUrl"),
                                CredentialsRequired = GetAdminCredentialsRequired(updateElement),
                                ClientUpgradeFileName = GetAttribute(updateElement, "ClientFileName"),
                                ServerUpgradeFileName = GetAttribute(updateElement, "ServerFileName")
                            };

                            upgradeList.Add(upgrade);
                        }
                    }

                    result = "Success";
                }
                catch (Exception ex)
                {
                    result = "Could not parse update description file: " + ex.Message;
                }
            }
            else
            {
                result = "Could not parse update description file: invalid file name.";
            }

            return upgradeList.ToArray();
        }

        /// <summary>
        /// Gets collection of all the &lt;Package&gt; elements in the description file.
        /// </summary>
        /// <param name="doc">The document.</param>
        /// <returns>Enumeration of package elements.</returns>
        private static IEnumerable<XElement> GetPackages(XContainer doc)
        {
            if (doc != null)
            {
                var els = from package in doc.Descendants("Package")
                          select package;

                foreach (var el in els)
                {
                    yield return el;
                }
            }
        }

        /// <summary>
        /// Gets the product name given the specified package node.
        /// </summary>
        /// <param name="package">The package node.</param>
        /// <returns>Product name.</returns>
        private static string GetProductName(XContainer package)
        {
            string productName = string.Empty;

            XElement productElement = package.Element("Product");

            if (productElement != null)
            {
                XAttribute nameElement = productElement.Attribute("Name");

                if (nameElement != null)
                {
                    productName = nameElement.Value;
                }
            }

            return productName;
        }

        /// <summary>
        /// Gets the update element for the specified package.
        /// </summary>
        /// <param name="package">The package node.</param>
        /// <returns>Update element.</returns>
        private static XElement GetUpdate(XContainer package)
        {
            XElement updateElement = null;

            if (package != null)
            {
                var els = from element in package.Descendants("Update")
                          select element;

                foreach (var element in els)
                {
                    updateElement = element;
                    break;
                }
            }

            return updateElement;
        }

        /// <summary>
        /// Gets the attribute.
        /// </summary>
        /// <param name="element">The element.</param>
        /// <param name="attributeName">Name of the attribute.</param>
        /// <returns>Attribute value if it exists, otherwise return a zero length string.</returns>
        private static string GetAttribute(XElement element, string attributeName)
        {
            string value = string.Empty;

            if (element != null && !string.IsNullOrEmpty(attributeName))
            {
                XAttribute att = element.Attribute(attributeName);

                if (att != null)
                {
                    value = att.Value;
                }
            }

            return value;
        }

        /// <summary>
        /// Gets the type of the update type.
        /// </summary>
        /// <param name="updateElement">The update element.</param>
        /// <returns>Type of update.</returns>
        private static UpdateType GetUpdateType(XElement updateElement)
        {
            var type = UpdateType.Unknown;

            if (updateElement != null)
            {
                var typeValue = GetAttribute(updateElement, "Type");

                if (string.IsNullOrEmpty(typeValue))
                {
                    type = UpdateType.Unknown;
                }
                else
                {
                    try
                    {
                        type = (UpdateType)Enum.Parse(typeof(UpdateType), typeValue, true);
                    }
                    catch (Exception)
                    {
                        type = UpdateType.Unknown;
                    }
                }
            }

            return type;
        }

        /// <summary>
        /// Gets the urgency.
        /// </summary>
        /// <param name="updateElement">The update element.</param>
        /// <returns>Urgency</returns>
        private static UpdateUrgency GetUrgency(XElement updateElement)
        {
            UpdateUrgency urgency = UpdateUrgency.Normal;

            if (updateElement != null)
            {
                var urgencyValue = GetAttribute(updateElement, "Urgency");

                if (string.IsNullOrEmpty(urgencyValue))
                {
                    urgency = UpdateUrgency.Normal;
                }
                else
                {
                    try
                    {
                        urgency = (UpdateUrgency)Enum.Parse(typeof(UpdateUrgency), urgencyValue, true);
                    }
                    catch (Exception)
                    {
                        urgency = UpdateUrgency.Normal;
                    }
                }
            }

            return urgency;
        }

        /// <summary>
        /// Gets a value indicating whether admin credentials are required to perform the upgrade locally.
        /// </summary>
        /// <param name="updateElement">The update element.</param>
        /// <returns>True if administrator credentials are required to perform the client upgrade install locally.</returns>
        private static bool GetAdminCredentialsRequired(XElement updateElement)
        {
            bool required = false;

            if (updateElement != null)
            {
                var adminRequired = GetAttribute(updateElement, "AdminRequiredForClientInstall");

                if (!string.IsNullOrEmpty(adminRequired))
                {
                    required = string.Compare(adminRequired, "true", StringComparison.CurrentCultureIgnoreCase) == 0;
                }
            }

            return required;
        }
    }
}
