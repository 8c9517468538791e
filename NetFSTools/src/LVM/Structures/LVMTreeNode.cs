using System.Collections.Generic;
using System.Linq;
using NetFSTools.LVM.Exceptions;

namespace NetFSTools.LVM.Structures;

/// <summary>
/// A node of the LVM2 text metadata: a named section ("name { ... }") or a named value
/// ("name = value" or "name = [ value, ... ]").
/// </summary>
internal abstract class LVMTreeNode
{
	public string Name { get; }

	protected LVMTreeNode(string name)
	{
		Name = name;
	}

	internal sealed class Container : LVMTreeNode
	{
		public List<LVMTreeNode> Nodes { get; } = new List<LVMTreeNode>();

		public Container(string name) : base(name) { }

		public Value GetValue(string name) =>
			Nodes.OfType<Value>().FirstOrDefault(it => it.Name == name) ?? throw new InvalidLVMTreeStructureException($"Value {name} not found in {Name}");

		public string GetString(string name) => GetValue(name).Items[0];

		public ulong GetNumber(string name) => ulong.Parse(GetString(name));
	}

	/// <summary>
	/// Strings are kept without their quotes; a single value is a list of one.
	/// </summary>
	internal sealed class Value : LVMTreeNode
	{
		public IReadOnlyList<string> Items { get; }

		public Value(string name, IReadOnlyList<string> items) : base(name)
		{
			Items = items;
		}
	}
}
