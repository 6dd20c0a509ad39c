// Stand-in for a Hyper-V host's repository contents: the Hyper-V host stand-in reads seed.txt
// (class definitions and the instances of one Windows Server 2012 R2 host) and loads a copy of
// the instances into each host.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Management
{
    /// <summary>
    /// The seed: the classes every host knows and the instances each host starts with.
    /// </summary>
    /// <remarks>
    /// seed.txt holds one declaration a line; '#' starts a comment, indentation is only for the
    /// reader:
    /// <code>
    /// namespace root\virtualization\v2          namespace of the instances that follow
    /// class Msvm_ComputerSystem : CIM_ComputerSystem
    ///     key CreationClassName, Name           key properties (inherited when not given)
    ///     uint16[] OperationalStatus            a property: CIM type ([] for arrays) and name
    ///     method RequestStateChange             a method; ReturnValue (uint32) is implied
    ///         in uint16 RequestedState
    ///         out ref Job
    /// association Msvm_SystemDevice : CIM_SystemDevice   a class whose ref properties are roles
    /// instance Msvm_ComputerSystem vm1          an instance, with a label for references
    ///     Name = $ID(vm1)                       a value
    ///     OperationalStatus += 2                an array element (Prop = {} is an empty array)
    ///     PartComponent = @vm1                  the path of the instance labelled vm1
    /// link Msvm_SystemDevice @vm1 @vm1heartbeat an association: its references in declared order,
    ///                                       then any Name=value (without spaces)
    /// </code>
    /// In values, $HOST is the host's computer name, $ID(tag) a GUID fixed for the host and tag,
    /// $NOW the time the host is loaded, $AGO(minutes) that many minutes before it, and "" an
    /// empty string.
    /// </remarks>
    internal static class Seed
    {
        private static readonly Dictionary<string, CimClass> classes = new Dictionary<string, CimClass>(StringComparer.OrdinalIgnoreCase);
        private static readonly List<Record> records = new List<Record>();

        static Seed()
        {
            string folder = Path.GetDirectoryName(new Uri(typeof(Seed).Assembly.CodeBase).LocalPath);
            Read(File.ReadAllLines(Path.Combine(folder, "seed.txt")));
        }

        /// <summary>
        /// Gets a class by name (ignoring case); null when the seed does not declare it.
        /// </summary>
        public static CimClass GetClass(string name)
        {
            CimClass cimClass;
            return name != null && classes.TryGetValue(name, out cimClass) ? cimClass : null;
        }

        /// <summary>
        /// Fills a host with its own copy of the seed's instances.
        /// </summary>
        public static void Load(WmiHost host)
        {
            var labels = new Dictionary<string, CimInstance>(StringComparer.OrdinalIgnoreCase);
            var instances = records.Select(r => new CimInstance(r.Class, host, r.Namespace)).ToList();
            for (int i = 0; i < records.Count; i++)
            {
                if (records[i].Label != null)
                {
                    labels[records[i].Label] = instances[i];
                }
            }

            // Plain values first, so that the keys are set before references are made from them.
            foreach (bool references in new[] { false, true })
            {
                for (int i = 0; i < records.Count; i++)
                {
                    foreach (var value in records[i].Values.Where(v => v.Value.Any(text => text.StartsWith("@", StringComparison.Ordinal)) == references))
                    {
                        var texts = value.Value.Select(text => text.StartsWith("@", StringComparison.Ordinal) ? labels[text.Substring(1)].Path : Substitute(text, host)).ToArray();
                        instances[i][value.Key] = records[i].Class.GetProperty(value.Key).IsArray ? (object)texts : texts.Single();
                    }
                }
            }
            instances.ForEach(host.Add);
        }

        private static string Substitute(string text, WmiHost host)
        {
            text = text.Replace("$HOST", host.Name).Replace("$NOW", ManagementDateTimeConverter.ToDmtfDateTime(DateTime.Now));
            text = Regex.Replace(text, @"\$AGO\((\d+)\)", match => ManagementDateTimeConverter.ToDmtfDateTime(DateTime.Now.AddMinutes(-int.Parse(match.Groups[1].Value))));
            return Regex.Replace(text, @"\$ID\(([^)]*)\)", match =>
            {
                using (var md5 = MD5.Create())
                {
                    byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(host.Name.ToUpperInvariant() + "/" + match.Groups[1].Value));
                    return new Guid(hash).ToString().ToUpperInvariant();
                }
            });
        }

        private static void Read(string[] lines)
        {
            string namespaceName = null;
            CimClass currentClass = null;
            CimMethod currentMethod = null;
            Record currentRecord = null;
            for (int number = 0; number < lines.Length; number++)
            {
                string line = lines[number].Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }
                string[] words = line.Split(new[] { ' ' }, 2);
                string rest = words.Length > 1 ? words[1].Trim() : string.Empty;
                try
                {
                    switch (words[0])
                    {
                        case "namespace":
                            namespaceName = rest;
                            break;
                        case "class":
                        case "association":
                            string[] names = rest.Split(':').Select(n => n.Trim()).ToArray();
                            currentClass = new CimClass(names[0], names.Length > 1 ? classes[names[1]] : null, words[0] == "association");
                            classes.Add(currentClass.Name, currentClass);
                            currentRecord = null;
                            break;
                        case "instance":
                            string[] parts = rest.Split(' ');
                            currentRecord = new Record { Class = classes[parts[0]], Namespace = namespaceName, Label = parts.Length > 1 ? parts[1] : null };
                            records.Add(currentRecord);
                            currentClass = null;
                            break;
                        case "link":
                            string[] ends = rest.Split(' ');
                            var link = new Record { Class = classes[ends[0]], Namespace = namespaceName };
                            var roles = link.Class.Properties.Where(p => p.Type == CimType.Reference).ToList();
                            for (int i = 1; i < ends.Length; i++)
                            {
                                if (ends[i].StartsWith("@", StringComparison.Ordinal))
                                {
                                    link.Values[roles[i - 1].Name] = new List<string> { ends[i] };
                                }
                                else
                                {
                                    link.Add(ends[i]);
                                }
                            }
                            records.Add(link);
                            currentRecord = null;
                            currentClass = null;
                            break;
                        case "key":
                            currentClass.Keys = rest.Split(',').Select(k => k.Trim()).ToArray();
                            break;
                        case "method":
                            currentMethod = new CimMethod(rest);
                            currentClass.AddMethod(currentMethod);
                            break;
                        case "in":
                        case "out":
                            string[] parameter = rest.Split(' ');
                            (words[0] == "in" ? currentMethod.InParameters : currentMethod.OutParameters).AddProperty(CimProperty.Parse(parameter[0], parameter[1]));
                            break;
                        default:
                            if (currentRecord != null)
                            {
                                currentRecord.Add(line);
                            }
                            else
                            {
                                currentClass.AddProperty(CimProperty.Parse(words[0], rest));
                            }
                            break;
                    }
                }
                catch (Exception e)
                {
                    throw new FormatException(string.Format("seed.txt line {0}: {1}", number + 1, e.Message), e);
                }
            }
        }

        /// <summary>
        /// One instance of the seed: its class, namespace, label and value texts by property.
        /// </summary>
        private sealed class Record
        {
            public CimClass Class;
            public string Namespace;
            public string Label;
            public readonly Dictionary<string, List<string>> Values = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

            public void Add(string line)
            {
                int equals = line.IndexOf('=');
                bool append = equals > 0 && line[equals - 1] == '+';
                string name = line.Substring(0, append ? equals - 1 : equals).Trim();
                string text = line.Substring(equals + 1).Trim();
                if (this.Class.GetProperty(name) == null)
                {
                    throw new FormatException(this.Class.Name + " has no property " + name);
                }
                if (!this.Values.ContainsKey(name) || !append)
                {
                    this.Values[name] = new List<string>();
                }
                if (text != "{}")
                {
                    this.Values[name].Add(text == "\"\"" ? string.Empty : text);
                }
            }
        }
    }
}
