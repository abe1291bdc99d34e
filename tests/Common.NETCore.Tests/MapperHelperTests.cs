/*
 * Exercises MapperHelper with xUnit facts over small paired types whose property names differ only
 * in case and whose types often differ, such as string against int, so each fact shows conversion
 * happening during copying. Assign, Sync, Map, MapList, Clone and Diff are checked on objects,
 * lists, arrays, sets and dictionaries. Further facts cover value-conversion rules, lambda
 * retargeting, reference cycles, object-typed properties and structs. One fact changes the current
 * culture and restores it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using Common.NETCore.Helpers;
using Xunit;

namespace Common.NETCore.Tests
{
	/// <summary>
	/// Kid and KidDto differ in both name case and type for their one property, so mapping between
	/// them needs name matching plus int-string conversion.
	/// </summary>
	public class Kid
	{
		public int N { get; set; }
	}

	public class KidDto
	{
		public string? n { get; set; }
	}

	public class Person
	{
		public string? Id { get; set; }
		public string? Name { get; set; }
		public Kid? Child { get; set; }
		public List<Kid>? Kids { get; set; }
		public Dictionary<string, int>? Scores { get; set; }
	}

	/// <summary>
	/// name and Extra start non-null so the facts can tell Assign, which keeps them when the source
	/// has nothing, from Sync, which clears them; Extra has no counterpart on Person at all.
	/// </summary>
	public class PersonDto
	{
		public int id { get; set; }
		public string? name { get; set; } = "keep";
		public Kid? child { get; set; }
		public List<Kid>? kids { get; set; }
		public Dictionary<string, int>? scores { get; set; }
		public string? Extra { get; set; } = "extra";
	}

	/// <summary>
	/// Interface-typed properties cannot be instantiated directly, so mapping onto them shows that
	/// a concrete collection is produced.
	/// </summary>
	public class InterfaceDto
	{
		public IEnumerable<Kid>? Kids { get; set; }
		public IDictionary<string, int>? Scores { get; set; }
	}

	/// <summary>
	/// An object-typed property, used to show a boxed simple value kept as is and an object value
	/// deep-copied.
	/// </summary>
	public class Box
	{
		public object? Payload { get; set; }
	}

	/// <summary>
	/// A struct; HasPoint and HasNullablePoint hold it plain and nullable to check that its field
	/// values reach the result.
	/// </summary>
	public struct Pt
	{
		public int X { get; set; }
		public int Y { get; set; }
	}

	public class HasPoint
	{
		public Pt P { get; set; }
	}

	public class HasNullablePoint
	{
		public Pt? P { get; set; }
	}

	/// <summary>
	/// Self-referencing type for the cycle facts; NodeDto mirrors it with lower-case names.
	/// </summary>
	public class Node
	{
		public string? Name { get; set; }
		public Node? Next { get; set; }
	}

	public class NodeDto
	{
		public string? name { get; set; }
		public NodeDto? next { get; set; }
	}

	/// <summary>
	/// Circle derives from Shape so the Drawing fact can check that a Shape-typed property or list
	/// item keeps its runtime type when cloned.
	/// </summary>
	public class Shape
	{
		public int Sides { get; set; }
	}

	public class Circle : Shape
	{
		public int R { get; set; }
	}

	public class Drawing
	{
		public Shape? Main { get; set; }
		public IComparable? Tag { get; set; }
		public List<Shape>? Shapes { get; set; }
	}

	public enum Color
	{
		Red,
		Green
	}

	public class MapperHelperTests
	{
		/// <summary>
		/// Name is left null so that Assign's keep-the-target rule on null shows up as
		/// PersonDto.name staying "keep".
		/// </summary>
		private static Person NewPerson() => new Person
		{
			Id = "42",
			Child = new Kid { N = 7 },
			Kids = [new Kid { N = 1 }, new Kid { N = 2 }],
			Scores = new Dictionary<string, int> { ["a"] = 1 }
		};

		[Fact]
		public void Assign_copies_matching_properties_and_keeps_target_on_null()
		{
			var src = NewPerson();
			var dto = MapperHelper.Assign<PersonDto, Person>(src);
			Assert.Equal(42, dto.id);
			Assert.Equal("keep", dto.name);
			Assert.Equal(7, dto.child!.N);
			Assert.NotSame(src.Child, dto.child);
			Assert.Equal([1, 2], dto.kids!.Select(k => k.N));
			Assert.Equal(1, dto.scores!["a"]);

			// The target list has three items and the source two; the first two are overwritten in
			// place and the third (N = 9) survives, so Assign does not trim.
			var existing = new PersonDto { kids = [new Kid(), new Kid(), new Kid { N = 9 }] };
			MapperHelper.Assign(existing, src);
			Assert.Equal([1, 2, 9], existing.kids.Select(k => k.N));
			Assert.Equal("extra", existing.Extra);

			// A null target or a null source is expected to do nothing without throwing; existing
			// still holds id 42 afterwards.
			MapperHelper.Assign<PersonDto, Person>(null!, src);
			MapperHelper.Assign(existing, (Person)null!);
			Assert.Equal(42, existing.id);
		}

		[Fact]
		public void Sync_mirrors_the_source()
		{
			var src = new Person { Id = "5", Kids = [new Kid { N = 1 }], Scores = new Dictionary<string, int> { ["a"] = 1 } };
			var dto = new PersonDto
			{
				child = new Kid(),
				kids = [new Kid(), new Kid()],
				scores = new Dictionary<string, int> { ["a"] = 0, ["b"] = 2 }
			};
			// Unlike Assign, Sync nulls target properties whose source is null or absent (Extra
			// has none). It also trims list items and dictionary keys that the source lacks, so
			// kids drops to one item and key b disappears.
			MapperHelper.Sync(dto, src);
			Assert.Null(dto.name);
			Assert.Null(dto.child);
			Assert.Null(dto.Extra);
			Assert.Equal([1], dto.kids.Select(k => k.N));
			Assert.Equal(["a"], dto.scores.Keys);
			Assert.Equal(1, dto.scores["a"]);

			var kid = new Kid();
			// Keys convert from "1" to 1. Key 2 is removed, and the Kid under key 1 is updated in
			// place rather than replaced, as Assert.Same checks.
			var byId = new Dictionary<int, Kid> { [1] = kid, [2] = new Kid() };
			MapperHelper.Sync(byId, new Dictionary<string, KidDto> { ["1"] = new KidDto { n = "1" } });
			Assert.Equal([1], byId.Keys);
			Assert.Same(kid, byId[1]);
			Assert.Equal(1, kid.N);

			// The old member 5 is dropped and "1" arrives as 1.
			var set = new HashSet<int> { 5 };
			MapperHelper.Sync(set, new[] { "1" });
			Assert.Equal([1], set);

			// Without a target, Sync creates a new PersonDto, and even its initializer defaults
			// end up cleared.
			var made = MapperHelper.Sync<PersonDto, Person>(src);
			Assert.Equal(5, made.id);
			Assert.Null(made.name);
			Assert.Null(made.Extra);
		}

		[Fact]
		public void Map_converts_values_objects_and_collections()
		{
			Assert.Equal(12, MapperHelper.Map<int>("12"));
			Assert.Equal(4, MapperHelper.Map<Kid>(new KidDto { n = "4" })!.N);
			// Source and target collection kinds may differ: an array becomes a List, and a List
			// becomes an int[], with each item converted.
			Assert.Equal([3, 4], MapperHelper.Map<List<Kid>>(new[] { new KidDto { n = "3" }, new KidDto { n = "4" } })!.Select(k => k.N));
			Assert.Equal([1, 2], MapperHelper.Map<int[]>(new List<string> { "1", "2" })!);
			var dict = MapperHelper.Map<Dictionary<int, Kid>>(new Dictionary<string, KidDto> { ["1"] = new KidDto { n = "8" } })!;
			Assert.Equal(8, dict[1].N);
		}

		[Fact]
		public void MapList_keeps_indices()
		{
			// A null item stays null at its index, and an item already of type Kid keeps its
			// value; a null input yields an empty list rather than null.
			var list = MapperHelper.MapList<Kid>(new object?[] { new KidDto { n = "1" }, null, new Kid { N = 3 } });
			Assert.Equal(3, list.Count);
			Assert.Equal(1, list[0]!.N);
			Assert.Null(list[1]);
			Assert.Equal(3, list[2]!.N);
			Assert.Empty(MapperHelper.MapList<Kid>(null));
		}

		[Fact]
		public void Map_retargets_expressions()
		{
			// The lambda's parameter and its Name access are rewritten onto PersonDto.name, so the
			// compiled delegate evaluates DTOs.
			Expression<Func<Person, bool>> named = p => p.Name == "Ann";
			var onDto = MapperHelper.Map<Expression<Func<PersonDto, bool>>>(named)!.Compile();
			Assert.True(onDto(new PersonDto { name = "Ann" }));
			Assert.False(onDto(new PersonDto { name = "Bob" }));

			// Items that are not lambdas are skipped rather than failing the call, leaving a
			// single expression.
			var many = MapperHelper.Map<List<Expression<Func<PersonDto, bool>>>>(new object[] { named, "not a lambda" })!;
			Assert.Single(many);
			Assert.True(many[0].Compile()(new PersonDto { name = "Ann" }));
		}

		[Fact]
		public void Clone_is_deep()
		{
			var src = NewPerson();
			var copy = MapperHelper.Clone(src)!;
			Assert.NotSame(src, copy);
			Assert.NotSame(src.Child, copy.Child);
			Assert.NotSame(src.Kids, copy.Kids);
			Assert.NotSame(src.Kids![0], copy.Kids![0]);
			Assert.Equal("42", copy.Id);
			Assert.Equal(7, copy.Child!.N);
			Assert.Equal([1, 2], copy.Kids.Select(k => k.N));
			// An original and its clone are expected to differ nowhere.
			Assert.Empty(MapperHelper.Diff(src, copy));
			Assert.Equal([1, 2], MapperHelper.Clone(new HashSet<int> { 1, 2 })!);
		}

		[Fact]
		public void Diff_lists_paths_and_kinds()
		{
			var a = NewPerson();
			var b = NewPerson();
			// Each edit yields one entry. A changed scalar is Modified, a property set to null is
			// Removed, and an extra list item is Added at its index. Dictionaries are compared key
			// by key, so swapping one gives one Removed key and one Added key.
			b.Id = "43";
			b.Kids!.Add(new Kid());
			b.Child = null;
			b.Scores = new Dictionary<string, int> { ["z"] = 1 };
			var diffs = MapperHelper.Diff(a, b).ToDictionary(d => d.Path, d => d.Kind);
			Assert.Equal(new Dictionary<string, MapperHelper.DiffKind>
			{
				["$.Id"] = MapperHelper.DiffKind.Modified,
				["$.Child"] = MapperHelper.DiffKind.Removed,
				["$.Kids[2]"] = MapperHelper.DiffKind.Added,
				["$.Scores[a]"] = MapperHelper.DiffKind.Removed,
				["$.Scores[z]"] = MapperHelper.DiffKind.Added
			}, diffs);

			// a now has four kids and b three, so index 3 exists only in a and is reported
			// Removed.
			a.Kids!.Add(new Kid());
			a.Kids.Add(new Kid());
			Assert.Contains(MapperHelper.Diff(a, b), d => d.Path == "$.Kids[3]" && d.Kind == MapperHelper.DiffKind.Removed);
		}

		[Fact]
		public void Values_convert_by_the_rules()
		{
			// Booleans accept words such as Yes and on, but "2" is false. Enums match names
			// regardless of case or convert from numbers, and an unknown name throws.
			// Unconvertible input gives the type's default (300 to byte gives 0) or null for a
			// nullable target.
			Assert.True(MapperHelper.Map<bool>("Yes"));
			Assert.True(MapperHelper.Map<bool>("on"));
			Assert.False(MapperHelper.Map<bool>("2"));
			Assert.Equal(Color.Green, MapperHelper.Map<Color>("green"));
			Assert.Equal(Color.Green, MapperHelper.Map<Color>(1));
			Assert.Throws<ArgumentException>(() => MapperHelper.Map<Color>("Blue"));
			Assert.Equal(0, MapperHelper.Map<byte>(300));
			Assert.Equal(0, MapperHelper.Map<int>("abc"));
			Assert.Null(MapperHelper.Map<int?>("abc"));
			Assert.Equal(Guid.Empty, MapperHelper.Map<Guid>("not a guid"));

			var culture = CultureInfo.CurrentCulture;
			// The date conversions below are asserted while de-DE is current; finally puts the
			// previous culture back even if an assert fails.
			CultureInfo.CurrentCulture = new CultureInfo("de-DE");
			try
			{
				var when = new DateTime(2026, 12, 13, 10, 30, 15, 250, DateTimeKind.Utc);
				// A UTC DateTime converts to DateTimeOffset, DateOnly and TimeOnly, keeping the
				// 250 milliseconds.
				Assert.Equal(new DateTimeOffset(when), MapperHelper.Map<DateTimeOffset>(when));
				Assert.Equal(new DateOnly(2026, 12, 13), MapperHelper.Map<DateOnly>(when));
				Assert.Equal(new TimeOnly(10, 30, 15, 250), MapperHelper.Map<TimeOnly>(when));
			}
			finally
			{
				CultureInfo.CurrentCulture = culture;
			}
		}

		[Fact]
		public void Array_tail_is_kept_by_Assign_and_reset_by_Sync()
		{
			// Assign writes only index 0 of the longer target, while Sync below resets indices
			// past the source length to 0.
			var assigned = new[] { 1, 2, 3 };
			MapperHelper.Assign(assigned, new[] { "9" });
			Assert.Equal([9, 2, 3], assigned);

			var synced = new[] { 1, 2, 3 };
			MapperHelper.Sync(synced, new[] { "9" });
			Assert.Equal([9, 0, 0], synced);
		}

		[Fact]
		public void Expression_errors_throw()
		{
			// A string is not an expression and throws ArgumentException. A lambda whose parameter
			// count differs from the target's, or whose member N has no counterpart on Person,
			// throws InvalidOperationException.
			Assert.Throws<ArgumentException>(() => MapperHelper.Map<Expression<Func<Kid, bool>>>("k => true"));
			Expression<Func<Kid, bool>> one = k => k.N > 0;
			Assert.Throws<InvalidOperationException>(() => MapperHelper.Map<Expression<Func<Kid, Kid, bool>>>(one));
			Assert.Throws<InvalidOperationException>(() => MapperHelper.Map<Expression<Func<Person, bool>>>(one));
		}

		[Fact]
		public void Reference_cycles_stop()
		{
			var a = new Node { Name = "a" };
			a.Next = a;
			var b = new Node { Name = "b" };
			b.Next = b;
			// Both nodes point at themselves; after copying, b.Next is still b, so the self-link
			// is matched instead of being followed repeatedly.
			MapperHelper.Assign(b, a);
			Assert.Equal("a", b.Name);
			Assert.Same(b, b.Next);

			var c = new Node { Name = "c" };
			c.Next = c;
			// Only Name differs; revisiting the self-linked pair adds no further entries.
			Assert.Equal(["$.Name"], MapperHelper.Diff(a, c).Select(d => d.Path));

			var parent = new Node { Name = "p" };
			parent.Next = new Node { Name = "k", Next = parent };
			// Clone and Map rebuild the two-node loop, so the copy's grandchild is the copy itself
			// rather than the original or a third object.
			var copy = MapperHelper.Clone(parent)!;
			Assert.NotSame(parent, copy);
			Assert.Same(copy, copy.Next!.Next);
			var mapped = MapperHelper.Map<NodeDto>(parent)!;
			Assert.Equal("k", mapped.next!.name);
			Assert.Same(mapped, mapped.next.next);
		}

		[Fact]
		public void Map_to_collection_interfaces_converts_items_and_keys()
		{
			// Interface targets receive concrete collections whose items, keys and values are
			// converted; for example "1" to "2" becomes key 1 holding 2.
			Assert.Equal(4, MapperHelper.Map<IEnumerable<Kid>>(new[] { new KidDto { n = "4" } })!.Single().N);
			Assert.Equal("a", MapperHelper.Map<IDictionary<int, string>>(new Dictionary<string, string> { ["1"] = "a" })![1]);
			Assert.Equal(2, MapperHelper.Map<IReadOnlyDictionary<int, int>>(new Dictionary<string, string> { ["1"] = "2" })![1]);

			// An anonymous object works as a source, its properties matched to InterfaceDto by
			// name.
			var dto = MapperHelper.Map<InterfaceDto>(new { Kids = new List<KidDto> { new KidDto { n = "5" } }, Scores = new Dictionary<string, string> { ["a"] = "6" } })!;
			Assert.Equal(5, dto.Kids!.Single().N);
			Assert.Equal(6, dto.Scores!["a"]);
		}

		[Fact]
		public void Object_property_takes_a_simple_value_or_a_deep_copy()
		{
			// A boxed 5 comes through as 5, while a Kid in the same property becomes a new Kid
			// with the same N.
			Assert.Equal(5, MapperHelper.Clone(new Box { Payload = 5 })!.Payload);
			var kid = new Kid { N = 8 };
			var mapped = Assert.IsType<Kid>(MapperHelper.Map<Box>(new Box { Payload = kid })!.Payload);
			Assert.NotSame(kid, mapped);
			Assert.Equal(8, mapped.N);

			var target = new Box { Payload = 3 };
			MapperHelper.Assign(target, new Box { Payload = 5 });
			Assert.Equal(5, target.Payload);

			// Clone keeps Circle behind Shape-typed slots and the string behind the IComparable
			// property.
			var drawing = MapperHelper.Clone(new Drawing { Main = new Circle { R = 2 }, Tag = "t", Shapes = [new Circle { R = 3 }] })!;
			Assert.Equal(2, Assert.IsType<Circle>(drawing.Main).R);
			Assert.Equal("t", drawing.Tag);
			Assert.Equal(3, Assert.IsType<Circle>(drawing.Shapes!.Single()).R);
		}

		[Fact]
		public void Struct_values_are_written()
		{
			// Anonymous objects map onto both Pt and Pt?, with X and Y reaching the result.
			var pt = MapperHelper.Map<Pt>(new { X = 1, Y = 2 });
			Assert.Equal((1, 2), (pt.X, pt.Y));
			Assert.Equal(2, MapperHelper.Map<Pt?>(new { X = 1, Y = 2 })!.Value.Y);

			var src = new HasPoint { P = new Pt { X = 3, Y = 4 } };
			var copy = MapperHelper.Assign<HasPoint, HasPoint>(src);
			Assert.Equal((3, 4), (copy.P.X, copy.P.Y));
			// A plain Pt maps onto a Pt? property, which then has a value.
			var nullable = MapperHelper.Assign<HasNullablePoint, HasPoint>(src);
			Assert.Equal((3, 4), (nullable.P!.Value.X, nullable.P.Value.Y));
		}
	}
}
