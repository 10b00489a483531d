/*
 * Decides whether two sets of RSS connection properties describe the same connection, for use by
 * the data framework's connection-equivalency comparison. The single override reads a fixed list
 * of named properties from both sets and compares each one by its kind: text case-insensitively,
 * flags as booleans and numbers as 32-bit integers. The result is true only when every listed
 * property matches, and a property not in the list never affects it.
 */
using Microsoft.VisualStudio.Data.Framework;
using Microsoft.VisualStudio.Data.Services.SupportEntities;
using System;

namespace System.Data.CData.RSS
{
    /// <summary>
    /// Supplies the RSS-specific rule to the base comparer and holds no state of its own, so one
    /// instance can compare any number of property pairs.
    /// </summary>
    public class RSSConnectionEquivalencyComparer : DataConnectionEquivalencyComparer
    {
        /// <summary>
        /// Both arguments are read through the same key names, so the two sets must use identical
        /// key spelling; nothing else is read from them.
        /// </summary>
        protected override bool AreEquivalent(IVsDataConnectionProperties connectionProperties1, IVsDataConnectionProperties connectionProperties2)
        {
            if (string.Compare((connectionProperties1)["Auth Scheme"] as string, (connectionProperties2)["Auth Scheme"] as string, StringComparison.OrdinalIgnoreCase) == 0 &&
string.Compare((connectionProperties1)["Auth Token"] as string, (connectionProperties2)["Auth Token"] as string, StringComparison.OrdinalIgnoreCase) == 0 &&
Convert.ToBoolean((connectionProperties1)["Auto Cache"]).Equals(Convert.ToBoolean((connectionProperties2)["Auto Cache"])) &&
Convert.ToInt32((connectionProperties1)["Batch Size"]).Equals(Convert.ToInt32((connectionProperties2)["Batch Size"])) &&
string.Compare((connectionProperties1)["Browsable Schemas"] as string, (connectionProperties2)["Browsable Schemas"] as string, StringComparison.OrdinalIgnoreCase) == 0 &&
string.Compare((connectionProperties1)["Cache Connection"] as string, (connectionProperties2)["Cache Connection"] as string, StringComparison.OrdinalIgnoreCase) == 0 &&
string.Compare((connectionProperties1)["Cache Location"] as string, (connectionProperties2)["Cache Location"] as string, StringComparison.OrdinalIgnoreCase) == 0 &&
Convert.ToBoolean((connectionProperties1)["Cache Metadata"]).Equals(Convert.ToBoolean((connectionProperties2)["Cache Metadata"])) &&
string.Compare((connectionProperties1)["Cache Provider"] as string, (connectionProperties2)["Cache Provider"] as string, StringComparison.OrdinalIgnoreCase) == 0 &&
Convert.ToInt32((connectionProperties1)["Cache Tolerance"]).Equals(Convert.ToInt32((connectionProperties2)["Cache Tolerance"])) &&
Convert.ToInt32((connectionProperties1)["Connection Life Time"]).Equals(Convert.ToInt32((connectionProperties2)["Connection Life Time"])) &&
Convert.ToInt32((connectionProperties1)["Firewall Port"]).Equals(Convert.ToInt32((connectionProperties2)["Firewall Port"])) &&
string.Compare((connectionProperties1)["Firewall Server"] as string, (connectionProperties2)["Firewall Server"] as string, StringComparison.OrdinalIgnoreCase) == 0 &&
string.Compare((connectionProperties1)["Firewall Type"] as string, (connectionProperties2)["Firewall Type"] as string, StringComparison.OrdinalIgnoreCase) == 0 &&
string.Compare((connectionProperties1)["Firewall User"] as string, (connectionProperties2)["Firewall User"] as string, StringComparison.OrdinalIgnoreCase) == 0 &&
string.Compare((connectionProperties1)["Format"] as string, (connectionProperties2)["Format"] as string, StringComparison.OrdinalIgnoreCase) == 0 &&
string.Compare((connectionProperties1)["Generate Schema Files"] as string, (connectionProperties2)["Generate Schema Files"] as string, StringComparison.OrdinalIgnoreCase) == 0 &&
string.Compare((connectionProperties1)["Location"] as string, (connectionProperties2)["Location"] as string, StringComparison.OrdinalIgnoreCase) == 0 &&
string.Compare((connectionProperties1)["Logfile"] as string, (connectionProperties2)["Logfile"] as string, StringComparison.OrdinalIgnoreCase) == 0 &&
string.Compare((connectionProperties1)["Log Modules"] as string, (connectionProperties2)["Log Modules"] as string, StringComparison.OrdinalIgnoreCase) == 0 &&
Convert.ToInt32((connectionProperties1)["Max Log File Count"]).Equals(Convert.ToInt32((connectionProperties2)["Max Log File Count"])) &&
string.Compare((connectionProperties1)["Max Log File Size"] as string, (connectionProperties2)["Max Log File Size"] as string, StringComparison.OrdinalIgnoreCase) == 0 &&
Convert.ToInt32((connectionProperties1)["Max Rows"]).Equals(Convert.ToInt32((connectionProperties2)["Max Rows"])) &&
Convert.ToBoolean((connectionProperties1)["Offline"]).Equals(Convert.ToBoolean((connectionProperties2)["Offline"])) &&
string.Compare((connectionProperties1)["Other"] as string, (connectionProperties2)["Other"] as string, StringComparison.OrdinalIgnoreCase) == 0 &&
Convert.ToInt32((connectionProperties1)["Pool Idle Timeout"]).Equals(Convert.ToInt32((connectionProperties2)["Pool Idle Timeout"])) &&
Convert.ToInt32((connectionProperties1)["Pool Max Size"]).Equals(Convert.ToInt32((connectionProperties2)["Pool Max Size"])) &&
Convert.ToInt32((connectionProperties1)["Pool Min Size"]).Equals(Convert.ToInt32((connectionProperties2)["Pool Min Size"])) &&
Convert.ToInt32((connectionProperties1)["Pool Wait Time"]).Equals(Convert.ToInt32((connectionProperties2)["Pool Wait Time"])) &&
string.Compare((connectionProperties1)["Proxy Auth Scheme"] as string, (connectionProperties2)["Proxy Auth Scheme"] as string, StringComparison.OrdinalIgnoreCase) == 0 &&
Convert.ToBoolean((connectionProperties1)["Proxy Auto Detect"]).Equals(Convert.ToBoolean((connectionProperties2)["Proxy Auto Detect"])) &&
string.Compare((connectionProperties1)["Proxy Exceptions"] as string, (connectionProperties2)["Proxy Exceptions"] as string, StringComparison.OrdinalIgnoreCase) == 0 &&
Convert.ToInt32((connectionProperties1)["Proxy Port"]).Equals(Convert.ToInt32((connectionProperties2)["Proxy Port"])) &&
string.Compare((connectionProperties1)["Proxy Server"] as string, (connectionProperties2)["Proxy Server"] as string, StringComparison.OrdinalIgnoreCase) == 0 &&
string.Compare((connectionProperties1)["Proxy SSL Type"] as string, (connectionProperties2)["Proxy SSL Type"] as string, StringComparison.OrdinalIgnoreCase) == 0 &&
string.Compare((connectionProperties1)["Proxy User"] as string, (connectionProperties2)["Proxy User"] as string, StringComparison.OrdinalIgnoreCase) == 0 &&
string.Compare((connectionProperties1)["Pseudo Columns"] as string, (connectionProperties2)["Pseudo Columns"] as string, StringComparison.OrdinalIgnoreCase) == 0 &&
string.Compare((connectionProperties1)["RTK"] as string, (connectionProperties2)["RTK"] as string, StringComparison.OrdinalIgnoreCase) == 0 &&
string.Compare((connectionProperties1)["SSL Server Cert"] as string, (connectionProperties2)["SSL Server Cert"] as string, StringComparison.OrdinalIgnoreCase) == 0 &&
string.Compare((connectionProperties1)["Tables"] as string, (connectionProperties2)["Tables"] as string, StringComparison.OrdinalIgnoreCase) == 0 &&
Convert.ToInt32((connectionProperties1)["Timeout"]).Equals(Convert.ToInt32((connectionProperties2)["Timeout"])) &&
string.Compare((connectionProperties1)["URI"] as string, (connectionProperties2)["URI"] as string, StringComparison.OrdinalIgnoreCase) == 0 &&
Convert.ToBoolean((connectionProperties1)["Use Connection Pooling"]).Equals(Convert.ToBoolean((connectionProperties2)["Use Connection Pooling"])) &&
string.Compare((connectionProperties1)["User Defined Views"] as string, (connectionProperties2)["User Defined Views"] as string, StringComparison.OrdinalIgnoreCase) == 0 &&
string.Compare((connectionProperties1)["Verbosity"] as string, (connectionProperties2)["Verbosity"] as string, StringComparison.OrdinalIgnoreCase) == 0 &&
string.Compare((connectionProperties1)["Views"] as string, (connectionProperties2)["Views"] as string, StringComparison.OrdinalIgnoreCase) == 0 )
            {
                // Reached only when every listed key matched; "Max Log File Size" is compared as
                // text, so "10MB" and "10mb" match here but "10 MB" does not.
                return true;
            }
            // A single differing key lands here, for example "Pool Max Size" 100 against 50 while
            // everything else is equal.
            return false;
        }
    }
}
