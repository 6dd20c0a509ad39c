// Stand-in for System.Management.ManagementPath: the Hyper-V host stand-in parses and builds WMI
// paths (\\server\namespace:Class.Key="value") so that paths round-trip between the model and the
// in-memory hosts.
using System.Collections.Generic;
using System.Text;

namespace System.Management
{
    /// <summary>
    /// A path to a WMI namespace, class or instance.
    /// </summary>
    public class ManagementPath
    {
        private string server = string.Empty;
        private string namespaceName = string.Empty;
        private string relativePath = string.Empty;

        /// <summary>
        /// Initializes an empty path.
        /// </summary>
        public ManagementPath()
        {
        }

        /// <summary>
        /// Initializes a path from its text.
        /// </summary>
        public ManagementPath(string path)
        {
            this.Path = path;
        }

        /// <summary>
        /// Gets or sets the full text of the path.
        /// </summary>
        public string Path
        {
            get
            {
                var text = new StringBuilder();
                if (this.server.Length > 0)
                {
                    text.Append(@"\\").Append(this.server).Append(@"\");
                }
                text.Append(this.namespaceName);
                if (this.relativePath.Length > 0)
                {
                    text.Append(this.namespaceName.Length > 0 ? ":" : string.Empty).Append(this.relativePath);
                }
                return text.ToString();
            }
            set
            {
                this.Parse(value ?? string.Empty, false);
            }
        }

        /// <summary>
        /// Gets the part after the namespace: Class or Class.Key="value".
        /// </summary>
        public string RelativePath
        {
            get { return this.relativePath; }
        }

        /// <summary>
        /// Gets the server part; empty when the path has none.
        /// </summary>
        internal string Server
        {
            get { return this.server; }
        }

        /// <summary>
        /// Gets the server and namespace part (\\server\root\cimv2).
        /// </summary>
        internal string NamespacePath
        {
            get { return this.server.Length > 0 ? @"\\" + this.server + @"\" + this.namespaceName : this.namespaceName; }
        }

        /// <summary>
        /// Gets the class name.
        /// </summary>
        public string ClassName
        {
            get
            {
                int end = this.relativePath.IndexOfAny(new[] { '.', '=' });
                return end < 0 ? this.relativePath : this.relativePath.Substring(0, end);
            }
        }

        /// <summary>
        /// Gets a value indicating whether the path names an instance.
        /// </summary>
        public bool IsInstance
        {
            get { return this.relativePath.IndexOfAny(new[] { '.', '=' }) > 0; }
        }

        /// <summary>
        /// Gets the namespace without the server.
        /// </summary>
        internal string NamespaceName
        {
            get { return this.namespaceName; }
        }

        /// <summary>
        /// Gets the key values of an instance path, unescaped, by key name.
        /// </summary>
        internal IDictionary<string, string> Keys
        {
            get
            {
                var keys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                string text = this.relativePath;
                int position = this.ClassName.Length;
                while (position < text.Length)
                {
                    // Skip the '.' or ',' before the key name.
                    position++;
                    int equals = text.IndexOf('=', position);
                    if (equals < 0)
                    {
                        throw new ManagementException("Invalid object path: " + this.Path);
                    }
                    string name = text.Substring(position, equals - position);
                    position = equals + 1;
                    var value = new StringBuilder();
                    if (position < text.Length && text[position] == '"')
                    {
                        for (position++; position < text.Length && text[position] != '"'; position++)
                        {
                            if (text[position] == '\\' && position + 1 < text.Length)
                            {
                                position++;
                            }
                            value.Append(text[position]);
                        }
                        position++;
                    }
                    else
                    {
                        for (; position < text.Length && text[position] != ','; position++)
                        {
                            value.Append(text[position]);
                        }
                    }
                    keys[name] = value.ToString();
                }
                return keys;
            }
        }

        /// <summary>
        /// Returns the full text of the path.
        /// </summary>
        public override string ToString()
        {
            return this.Path;
        }

        /// <summary>
        /// Makes a path that names only a namespace, as a scope's path does.
        /// </summary>
        internal static ManagementPath ForNamespace(string path)
        {
            var result = new ManagementPath();
            result.Parse(path ?? string.Empty, true);
            return result;
        }

        private void Parse(string text, bool namespaceOnly)
        {
            this.server = string.Empty;
            this.namespaceName = string.Empty;
            this.relativePath = string.Empty;
            if (text.StartsWith(@"\\", StringComparison.Ordinal) || text.StartsWith("//", StringComparison.Ordinal))
            {
                int end = text.IndexOfAny(new[] { '\\', '/' }, 2);
                this.server = end < 0 ? text.Substring(2) : text.Substring(2, end - 2);
                text = end < 0 ? string.Empty : text.Substring(end + 1);
                namespaceOnly |= text.IndexOf(':') < 0;
            }

            // The namespace ends at the first ':' that comes before any key part.
            int keyStart = text.IndexOfAny(new[] { '.', '=', '"' });
            int colon = text.IndexOf(':');
            if (namespaceOnly)
            {
                this.namespaceName = text;
            }
            else if (colon >= 0 && (keyStart < 0 || colon < keyStart))
            {
                this.namespaceName = text.Substring(0, colon);
                this.relativePath = text.Substring(colon + 1);
            }
            else if (text.IndexOf('\\') >= 0 && (keyStart < 0 || text.IndexOf('\\') < keyStart))
            {
                this.namespaceName = text;
            }
            else
            {
                this.relativePath = text;
            }
            this.namespaceName = this.namespaceName.Replace('/', '\\');
        }
    }
}
