// Stand-in for the game's ConfigNode: parses and writes the game's cfg text (nodes, "key = value", "//" comments).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

public class ConfigNode
{
    public class Value
    {
        public string name;
        public string value;
        public Value(string name, string value) { this.name = name; this.value = value; }
    }

    public string name;
    /// <summary>The GameData-relative file the node came from, when loaded by GameDatabase.</summary>
    public string SourceFile;
    public List<Value> values = new List<Value>();
    public List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode() : this("") { }
    public ConfigNode(string name) { this.name = name ?? ""; }

    public bool HasValue(string key) { return GetValue(key) != null; }
    public bool HasNode(string key) { return GetNode(key) != null; }

    public string GetValue(string key)
    {
        foreach (var v in values) if (v.name == key) return v.value;
        return null;
    }

    public string[] GetValues(string key)
    {
        var r = new List<string>();
        foreach (var v in values) if (v.name == key) r.Add(v.value);
        return r.ToArray();
    }

    public void AddValue(string key, object value)
    {
        values.Add(new Value(key, Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? ""));
    }

    public bool SetValue(string key, string value, bool createIfNotFound = false)
    {
        foreach (var v in values) if (v.name == key) { v.value = value; return true; }
        if (!createIfNotFound) return false;
        AddValue(key, value);
        return true;
    }

    public void RemoveValues(string key) { values.RemoveAll(v => v.name == key); }

    public ConfigNode GetNode(string key)
    {
        foreach (var n in nodes) if (n.name == key) return n;
        return null;
    }

    public ConfigNode[] GetNodes(string key)
    {
        var r = new List<ConfigNode>();
        foreach (var n in nodes) if (n.name == key) r.Add(n);
        return r.ToArray();
    }

    public ConfigNode[] GetNodes() { return nodes.ToArray(); }

    public ConfigNode AddNode(string key)
    {
        var n = new ConfigNode(key);
        nodes.Add(n);
        return n;
    }

    public ConfigNode AddNode(ConfigNode node) { nodes.Add(node); return node; }

    public void RemoveNodes(string key) { nodes.RemoveAll(n => n.name == key); }

    /// <summary>
    /// Unlike the game's ConfigNode, which copies values and child nodes directly, this copy writes
    /// the node out as text and parses it back. A value holding "//", "{" or "}" therefore comes
    /// back cut or split, and SourceFile is not carried over.
    /// </summary>
    public ConfigNode CreateCopy() { return Parse(ToString()).nodes[0]; }

    /// <summary>Parses cfg text; the returned root holds the top-level values and nodes.</summary>
    public static ConfigNode Parse(string text)
    {
        var root = new ConfigNode("root");
        var stack = new Stack<ConfigNode>();
        stack.Push(root);
        string pending = null;
        foreach (var raw in text.Replace("\r", "").Split('\n'))
        {
            string line = raw;
            int c = line.IndexOf("//", StringComparison.Ordinal);
            if (c >= 0) line = line.Substring(0, c);
            var seg = new StringBuilder();
            foreach (char ch in line + "\n")
            {
                if (ch != '{' && ch != '}' && ch != '\n') { seg.Append(ch); continue; }
                string s = seg.ToString().Trim();
                seg.Clear();
                if (s.Length > 0)
                {
                    int eq = s.IndexOf('=');
                    if (eq >= 0) { stack.Peek().AddValue(s.Substring(0, eq).Trim(), s.Substring(eq + 1).Trim()); pending = null; }
                    else pending = s;
                }
                if (ch == '{') { var n = stack.Peek().AddNode(pending ?? ""); stack.Push(n); pending = null; }
                else if (ch == '}' && stack.Count > 1) stack.Pop();
            }
        }
        return root;
    }

    public static ConfigNode Load(string path) { return File.Exists(path) ? Parse(File.ReadAllText(path)) : null; }

    public void Save(string path) { File.WriteAllText(path, ToString()); }

    public override string ToString()
    {
        var sb = new StringBuilder();
        Write(sb, 0);
        return sb.ToString();
    }

    void Write(StringBuilder sb, int depth)
    {
        string ind = new string('\t', depth);
        sb.Append(ind).Append(name).Append('\n').Append(ind).Append("{\n");
        foreach (var v in values) sb.Append(ind).Append('\t').Append(v.name).Append(" = ").Append(v.value).Append('\n');
        foreach (var n in nodes) n.Write(sb, depth + 1);
        sb.Append(ind).Append("}\n");
    }
}
