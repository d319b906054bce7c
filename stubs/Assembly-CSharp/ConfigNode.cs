// Stand-in for the game's ConfigNode: parses and writes the game's cfg syntax.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

public class ConfigNode
{
    public class Value
    {
        public string name;
        public string value;
        public Value(string name, string value) { this.name = name; this.value = value; }
    }

    public string name;
    public List<Value> values = new List<Value>();
    public List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode() : this("") { }
    public ConfigNode(string name) { this.name = name; }

    public string GetValue(string name) => values.Find(v => v.name == name)?.value;
    public string[] GetValues(string name) => values.FindAll(v => v.name == name).ConvertAll(v => v.value).ToArray();
    public bool HasValue(string name) => values.Exists(v => v.name == name);
    public void AddValue(string name, object value) => values.Add(new Value(name, Convert.ToString(value, CultureInfo.InvariantCulture)));

    public bool SetValue(string name, string value, bool createIfMissing = false)
    {
        Value v = values.Find(x => x.name == name);
        if (v != null) v.value = value;
        else if (createIfMissing) values.Add(new Value(name, value));
        return v != null || createIfMissing;
    }

    public ConfigNode GetNode(string name) => nodes.Find(n => n.name == name);
    public ConfigNode[] GetNodes(string name) => nodes.FindAll(n => n.name == name).ToArray();
    public ConfigNode[] GetNodes() => nodes.ToArray();
    public bool HasNode(string name) => nodes.Exists(n => n.name == name);
    public ConfigNode AddNode(string name) => AddNode(new ConfigNode(name));
    public ConfigNode AddNode(ConfigNode node) { nodes.Add(node); return node; }

    public static ConfigNode Load(string path) => File.Exists(path) ? Parse(File.ReadAllText(path)) : null;

    // Returns a node named "root" holding the text's top-level values and nodes.
    public static ConfigNode Parse(string text)
    {
        var stack = new Stack<ConfigNode>();
        stack.Push(new ConfigNode("root"));
        string pending = null;
        foreach (string raw in text.Split('\n'))
        {
            int c = raw.IndexOf("//", StringComparison.Ordinal);
            string line = (c >= 0 ? raw.Substring(0, c) : raw).Trim();
            int i = 0;
            while (i < line.Length)
            {
                char ch = line[i];
                if (char.IsWhiteSpace(ch)) { i++; continue; }
                if (ch == '{') { stack.Push(stack.Peek().AddNode((pending ?? "").Trim())); pending = null; i++; continue; }
                if (ch == '}') { if (stack.Count > 1) stack.Pop(); pending = null; i++; continue; }
                int end = line.IndexOfAny(new[] { '{', '}', '=' }, i);
                if (end < 0 || line[end] != '=') { pending = line.Substring(i, (end < 0 ? line.Length : end) - i); i = end < 0 ? line.Length : end; continue; }
                // A value runs to the end of the line or to a '}' not opened inside it, which closes the node.
                int stop = end + 1;
                for (int depth = 0; stop < line.Length; stop++)
                    if (line[stop] == '{') depth++;
                    else if (line[stop] == '}' && depth-- == 0) break;
                stack.Peek().values.Add(new Value(line.Substring(i, end - i).Trim(), line.Substring(end + 1, stop - end - 1).Trim()));
                pending = null;
                i = stop;
            }
        }
        while (stack.Count > 1) stack.Pop();
        return stack.Pop();
    }

    public void Save(string path)
    {
        var sb = new StringBuilder();
        WriteBody(sb, 0);
        File.WriteAllText(path, sb.ToString());
    }

    // The node as it appears in a file: its name, then its values and nodes in braces.
    public override string ToString()
    {
        var sb = new StringBuilder();
        Write(sb, 0);
        return sb.ToString();
    }

    void Write(StringBuilder sb, int depth)
    {
        string tabs = new string('\t', depth);
        sb.Append(tabs).Append(name).Append('\n').Append(tabs).Append("{\n");
        WriteBody(sb, depth + 1);
        sb.Append(tabs).Append("}\n");
    }

    void WriteBody(StringBuilder sb, int depth)
    {
        foreach (Value v in values) sb.Append('\t', depth).Append(v.name).Append(" = ").Append(v.value).Append('\n');
        foreach (ConfigNode n in nodes) n.Write(sb, depth);
    }

    public static Vector3 ParseVector3(string s)
    {
        float[] f = Floats(s, 3);
        return new Vector3(f[0], f[1], f[2]);
    }

    public static Quaternion ParseQuaternion(string s)
    {
        float[] f = Floats(s, 4);
        return new Quaternion(f[0], f[1], f[2], f[3]);
    }

    static float[] Floats(string s, int n)
    {
        string[] p = s.Split(',');
        if (p.Length != n) throw new FormatException("expected " + n + " numbers: " + s);
        return Array.ConvertAll(p, x => float.Parse(x.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture));
    }
}
