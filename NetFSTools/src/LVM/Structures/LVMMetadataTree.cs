using System.Collections.Generic;
using System.Text;
using NetFSTools.LVM.Exceptions;

namespace NetFSTools.LVM.Structures;

/// <summary>
/// Parses the LVM2 text metadata of a volume group into a tree. The root holds the volume group
/// section and the top-level values (contents, version, creation_host, ...). Comments run from
/// '#' to the end of the line.
/// </summary>
internal class LVMMetadataTree
{
	public LVMTreeNode.Container Root { get; }

	private readonly List<string> __Tokens = new List<string>();
	private int __Position;

	public LVMMetadataTree(Common.Segment buffer, int metadataSizeInBytes)
	{
		string text = Encoding.ASCII.GetString(buffer.GetByteArray(), 0, metadataSizeInBytes);
		// The text ends at the first NUL when the area is larger than the text.
		int end = text.IndexOf('\0');
		Tokenize(end < 0 ? text : text.Substring(0, end));
		Root = new LVMTreeNode.Container(string.Empty);
		ParseItems(Root);
		if (__Position < __Tokens.Count)
			throw new InvalidLVMTreeStructureException($"Unexpected '{__Tokens[__Position]}'");
	}

	private void Tokenize(string text)
	{
		int i = 0;
		while (i < text.Length)
		{
			char c = text[i];
			if (char.IsWhiteSpace(c))
				i++;
			else if (c == '#')
			{
				while (i < text.Length && text[i] != '\n')
					i++;
			}
			else if (c == '"')
			{
				// Strings keep a leading quote as their mark; backslash escapes the next character.
				var value = new StringBuilder("\"");
				for (i++; i < text.Length && text[i] != '"'; i++)
				{
					if (text[i] == '\\' && i + 1 < text.Length)
						i++;
					value.Append(text[i]);
				}
				if (i >= text.Length)
					throw new InvalidLVMTreeStructureException("Unterminated string");
				i++;
				__Tokens.Add(value.ToString());
			}
			else if ("{}[]=,".IndexOf(c) >= 0)
			{
				__Tokens.Add(c.ToString());
				i++;
			}
			else
			{
				int start = i;
				while (i < text.Length && !char.IsWhiteSpace(text[i]) && "{}[]=,#\"".IndexOf(text[i]) < 0)
					i++;
				__Tokens.Add(text.Substring(start, i - start));
			}
		}
	}

	private string Next()
	{
		if (__Position >= __Tokens.Count)
			throw new InvalidLVMTreeStructureException("Unexpected end of metadata");
		return __Tokens[__Position++];
	}

	private void ParseItems(LVMTreeNode.Container container)
	{
		while (__Position < __Tokens.Count && __Tokens[__Position] != "}")
		{
			string name = Next();
			string next = Next();
			LVMMetadataRowType rowType = next == "{" ? LVMMetadataRowType.Title : LVMMetadataRowType.RegularRow;
			if (rowType == LVMMetadataRowType.Title)
			{
				var child = new LVMTreeNode.Container(name);
				ParseItems(child);
				if (Next() != "}")
					throw new InvalidLVMTreeStructureException($"Section {name} is not closed");
				container.Nodes.Add(child);
			}
			else if (next == "=")
				container.Nodes.Add(new LVMTreeNode.Value(name, ParseValue()));
			else
				throw new InvalidLVMTreeStructureException($"Unexpected '{next}' after {name}");
		}
	}

	private List<string> ParseValue()
	{
		var items = new List<string>();
		string token = Next();
		if (token != "[")
		{
			items.Add(Unquote(token));
			return items;
		}
		for (token = Next(); token != "]"; token = Next())
		{
			if (token != ",")
				items.Add(Unquote(token));
		}
		return items;
	}

	private static string Unquote(string token) => token.StartsWith("\"") ? token.Substring(1) : token;
}
