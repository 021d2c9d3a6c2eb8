using System;

namespace GalsaNia.Shared
{
    public static class VersionComparer
    {
        public static int Compare(string upgrade, String current)
        {
            int result = 0; // 0 = means don't know if upgrade greater or equal to version

            if (String.IsNullOrEmpty(current))
            {
                // if the the version is null or empty, 
                // always assume the upgrade has a greater version.
                if (!String.IsNullOrEmpty(upgrade))
                {
                    result = 1; // upgrade is greater than current
                }
            }
            else if (String.IsNullOrEmpty(upgrade))
            {
                // if the the upgrade version is null or empty, 
                // always assume the upgrade has an smaller version.
                if (!String.IsNullOrEmpty(current))
                {
                    result = -1; // upgrade is smaller
                }
            }
            else
            {
                // split the version into an integer array
                var separators = new[] { ' ', ',', '.', ':' };
                string[] currentParts = current.Split(separators);
                string[] upgradeParts = upgrade.Split(separators);

                // go through and interpret the version
                int i;
                for (i = 0; i < currentParts.Length; i++)
                {
                    if (upgradeParts.Length > i)
                    {
                        int currentPart;
                        if (int.TryParse(currentParts[i], out currentPart))
                        {
                            int upgradePart;
                            if (int.TryParse(upgradeParts[i], out upgradePart))
                            {
                                if (currentPart == upgradePart)
                                {
                                    continue; // no difference, so continue with the next set of numbers
                                }

                                else if (currentPart < upgradePart)
                                {
                                    result = 1;
                                    break;
                                }

                                else
                                {
                                    result = -1;
                                    break;
                                }
                            }
                            else
                            {
                                result = 0; // unknown
                                break;
                            }
                        }
                        else
                        {
                            result = 0; // unknown
                            break;
                        }
                    }
                    else
                    {
                        result = -1;
                        break;
                    }
                }

                if (result == 0 && i == currentParts.Length)
                {
                    // the versions matched throughout.  See if the upgrade has an extended version.
                    if (currentParts.Length < upgradeParts.Length)
                    {
                        result = 1; // upgrade is greater than current, assuming no tests match early
                    }
                }
            }
            return result;
        }

        public static bool UpgradeIsNewer(string upgradeVersion, String currentVersion)
        {
            return Compare(upgradeVersion, currentVersion) > 0;
        }

        public static bool VersionIsZero(string version)
        {
            if (string.IsNullOrEmpty(version)) return true;
            var separators = new[] { ' ', ',', '.', ':' };
            string[] parts = version.Split(separators);

            foreach (var part in parts)
            {
                int number;
                if (Int32.TryParse(part, out number))
                {
                    if (number == 0) continue;
                    return false;
                }
                return false;
            }
            return true;
        }
    }
}
