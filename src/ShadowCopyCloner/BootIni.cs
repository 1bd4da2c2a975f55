/*
 * Rewrites boot.ini-style text so that ARC paths on a given source rdisk and partition point at a
 * target partition instead, and leaves every other line as it was. The text is split into lines.
 * Each trimmed line is tested first against a "default=" pattern and then against a plain ARC path
 * pattern. Matching lines on the source are rebuilt with only the partition number changed, and
 * the lines are joined again with Environment.NewLine.
 */
using System;
using System.Text.RegularExpressions;

namespace ShadowCopyCloner
{
    public class BootIni
    {
        /// <summary>
        /// sDisk is compared with the rdisk number, not the disk number. Example: with sDisk 0,
        /// sPartition 1 and tPartition 2, "multi(0)disk(0)rdisk(0)partition(1)\WINDOWS" becomes
        /// "multi(0)disk(0)rdisk(0)partition(2)\WINDOWS".
        /// </summary>
        public static string TranslateBootIniString(uint sDisk, uint sPartition, uint tPartition, string bootIniContents)
        {
            string ret = string.Empty;

            // overall pattern to match
            Regex defaultRegex = new Regex(@"default\=(?<type>scsi|multi)\((?<busNum>[0-9]+)\)disk\((?<diskNum>[0-9]+)\)rdisk\((?<rDiskNum>[0-9]+)\)partition\((?<partNum>[0-9]+)\)(?<pathAndName>.*)", RegexOptions.IgnoreCase);
            Regex entryRegex = new Regex(@"(?<type>scsi|multi)\((?<busNum>[0-9]+)\)disk\((?<diskNum>[0-9]+)\)rdisk\((?<rDiskNum>[0-9]+)\)partition\((?<partNum>[0-9]+)\)(?<pathAndName>.*)", RegexOptions.IgnoreCase);

            string[] entries = Regex.Split(bootIniContents, Environment.NewLine);
            foreach (string entry in entries)
            {
                string trimmedEntry = entry.Trim();
                // The default pattern must be tried first. Neither pattern is anchored, so the
                // entry pattern would also match a default line, and the rebuilt line would lose
                // its "default=" prefix.
                if (defaultRegex.IsMatch(trimmedEntry))
                {
                    // default entry
                    Match m = defaultRegex.Match(trimmedEntry);
                    string type = m.Groups["type"].Value;
                    // Convert.ToUInt32 throws on a digit run above uint.MaxValue, and that
                    // exception ends the whole translation.
                    uint busNum = Convert.ToUInt32(m.Groups["busNum"].Value);
                    uint diskNum = Convert.ToUInt32(m.Groups["diskNum"].Value);
                    uint rDiskNum = Convert.ToUInt32(m.Groups["rDiskNum"].Value);
                    uint partNum = Convert.ToUInt32(m.Groups["partNum"].Value);
                    string pathAndName = m.Groups["pathAndName"].Value;

                    // Like the entries below, only a default on the source moves to the target.
                    if (rDiskNum == sDisk && partNum == sPartition)
                    {
                        // The rebuilt line starts at the match, so leading whitespace and any text
                        // before "default=" are dropped. Lines that are not rebuilt keep the
                        // untrimmed original text.
                        ret += "default=" + type + "(" + busNum + ")disk(" + diskNum + ")rdisk(" + rDiskNum + ")partition(" + tPartition + ")" + pathAndName;
                        ret += Environment.NewLine;
                    }
                    else
                    {
                        ret += entry + Environment.NewLine;
                    }
                }
                else if (entryRegex.IsMatch(trimmedEntry))
                {
                    // automatically created or existing entry
                    Match m = entryRegex.Match(trimmedEntry);
                    string type = m.Groups["type"].Value;
                    uint busNum = Convert.ToUInt32(m.Groups["busNum"].Value);
                    uint diskNum = Convert.ToUInt32(m.Groups["diskNum"].Value);
                    uint rDiskNum = Convert.ToUInt32(m.Groups["rDiskNum"].Value);
                    uint partNum = Convert.ToUInt32(m.Groups["partNum"].Value);
                    string pathAndName = m.Groups["pathAndName"].Value;

                    if (rDiskNum == sDisk && partNum == sPartition)
                    {
                        // As with the default line, the rebuilt text starts at the match, so
                        // anything before the ARC path is dropped.
                        ret += type + "(" + busNum + ")disk(" + diskNum + ")rdisk(" + rDiskNum + ")partition(" + tPartition + ")" + pathAndName;
                        ret += Environment.NewLine;
                    }
                    else
                    {
                        ret += entry + Environment.NewLine;
                    }
                }
                else
                {
                    ret += entry + Environment.NewLine;
                }
            }

            // Each entry added exactly one separator, so this removes only the last one. For empty
            // input, Split yields one empty entry and the result is an empty string.
            return ret.Substring(0, ret.Length - Environment.NewLine.Length);
        }
    }
}
