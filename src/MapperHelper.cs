/*
 * Copies values between object graphs by matching public readable properties by name, ignoring
 * case. It also deep-copies objects, maps objects, collections, dictionaries and expression trees
 * to other types, and lists the differences between two graphs. Each public entry point creates a
 * fresh MapContext, and every recursive call made for it through Merge, MapToType, CloneInternal,
 * DiffInternal and the collection helpers shares that one context. Merge is the hub: it handles
 * collection targets first, then walks the source's properties, converting simple values, merging
 * lists and dictionaries, and recursing into nested objects, creating missing ones through
 * CtorCache. Per-type reflection work (compiled getters, setters and constructors, element types,
 * default values) is cached in static concurrent dictionaries. Assign writes only what the source
 * holds; Sync also resets target properties, list and array tails, and dictionary keys the source
 * lacks.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Common.NETCore.Helpers
{
	public static class MapperHelper
	{
		/// <summary>
		/// Types besides primitives and enums that are treated as leaf values: they are copied or
		/// converted as a whole and never walked property by property. IsSimple unwraps
		/// Nullable&lt;T&gt; before checking this set.
		/// </summary>
		private static readonly HashSet<Type> SimpleTypes = new()
		{
			typeof(string),
			typeof(decimal),
			typeof(DateTime),
			typeof(DateTimeOffset),
			typeof(TimeSpan),
			typeof(Guid),
			typeof(DateOnly),
			typeof(TimeOnly),
			typeof(Uri),
			typeof(Version)
		};

		/// <summary>
		/// Generic list interface definitions a target may be declared as. IsListTargetType accepts
		/// them, and CtorCache builds a List&lt;T&gt; for them.
		/// </summary>
		private static readonly HashSet<Type> ListInterfaces = new()
		{
			typeof(IEnumerable<>),
			typeof(ICollection<>),
			typeof(IList<>),
			typeof(IReadOnlyCollection<>),
			typeof(IReadOnlyList<>)
		};

		/// <summary>
		/// Generic dictionary interface definitions. CtorCache builds a
		/// Dictionary&lt;TKey,TValue&gt; for them, and ResolveDictTypes reads key and value types
		/// from the first one a type implements.
		/// </summary>
		private static readonly HashSet<Type> DictInterfaces = new()
		{
			typeof(IDictionary<,>),
			typeof(IReadOnlyDictionary<,>)
		};

		/// <summary>
		/// Added means only the second value is non-null and Removed means only the first is.
		/// Modified means the runtime types differ or two simple values are unequal.
		/// </summary>
		public enum DiffKind
		{
			Added,
			Removed,
			Modified
		}

		/// <summary>
		/// Assign writes what the source has and leaves the rest of the target alone; Sync also
		/// clears whatever the source lacks.
		/// </summary>
		private enum MergeMode
		{
			Assign,
			Sync
		}

		/// <summary>
		/// Path starts at "$" and grows by ".Name" for each property and by "[key]" or "[index]"
		/// for each element, for example "$.Items[2].Price".
		/// </summary>
		public sealed record DiffEntry(string Path, object? OldValue, object? NewValue, DiffKind Kind);

		/// <summary>
		/// One instance per public call, passed through all the recursion of that call; it holds
		/// plain collections and is not shared between calls.
		/// </summary>
		private sealed class MapContext
		{
			/// <summary>
			/// Non-null only for Diff; other callers leave it null, so the ?.Add calls in
			/// DiffInternal record nothing.
			/// </summary>
			public readonly List<DiffEntry>? Diffs;
			/// <summary>
			/// Holds (target, source) pairs for Merge and (a, b) pairs for DiffInternal. Once a
			/// pair is in, later visits in the same call return at once, which ends cycles and
			/// means a pair is merged or compared once per call.
			/// </summary>
			public readonly HashSet<RefPair> Visited = new HashSet<RefPair>(128);
			// Sources whose merge is still running, with the target each one is merged into.
			public readonly Dictionary<object, object> Merging = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);

			public MapContext(List<DiffEntry>? diffs = null)
			{
				Diffs = diffs;
			}
		}

		/// <summary>
		/// A pair compared by reference identity and hashed with RuntimeHelpers.GetHashCode. Two
		/// distinct objects that override Equals, such as equal records, still count as different
		/// entries.
		/// </summary>
		private readonly struct RefPair : IEquatable<RefPair>
		{
			private readonly object _a;
			private readonly object _b;

			public RefPair(object a, object b)
			{
				_a = a;
				_b = b;
			}

			/// <summary>
			/// Both operands are typed object, so == here is a reference comparison.
			/// </summary>
			public bool Equals(RefPair other) => _a == other._a && _b == other._b;

			public override bool Equals(object? obj) => obj is RefPair other && Equals(other);

			public override int GetHashCode() => HashCode.Combine(RuntimeHelpers.GetHashCode(_a), RuntimeHelpers.GetHashCode(_b));
		}

		/// <summary>
		/// InnerType is the element type for array and list properties, the value type for
		/// dictionary properties, and null otherwise.
		/// </summary>
		private sealed record PropertyAccessor(
			string Name,
			Type PropertyType,
			Func<object, object?> Getter,
			Action<object, object?> Setter,
			bool CanWrite,
			Type? InnerType);

		/// <summary>
		/// Builds the accessor map for a type on first request and reuses it afterwards. Under
		/// contention GetOrAdd may run BuildMap more than once, but only one map is stored.
		/// </summary>
		private static class AccessorCache
		{
			private static readonly ConcurrentDictionary<Type, IReadOnlyDictionary<string, PropertyAccessor>> Cache = new ConcurrentDictionary<Type, IReadOnlyDictionary<string, PropertyAccessor>>();

			public static IEnumerable<PropertyAccessor> Get(Type type) => GetMap(type).Values;

			public static IReadOnlyDictionary<string, PropertyAccessor> GetMap(Type type)
			{
				return Cache.GetOrAdd(type, BuildMap);
			}

			private static IReadOnlyDictionary<string, PropertyAccessor> BuildMap(Type type)
			{
				var props = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);
				// Case-insensitive keys let "userId" on one type match "UserId" on another. If a
				// type has two properties whose names differ only in case, the later one in
				// GetProperties order wins.
				var map = new Dictionary<string, PropertyAccessor>(props.Length, StringComparer.OrdinalIgnoreCase);

				foreach (var p in props)
				{
					// Write-only properties and indexers have no single value to read, so they are
					// left out of the map.
					if (!p.CanRead)
						continue;
					if (p.GetIndexParameters().Length > 0)
						continue;

					var pt = p.PropertyType;
					Type? inner = null;

					if (pt.IsArray || IsListTargetType(pt))
						inner = CollectionTypeCache.GetListElementType(pt);
					else if (IsDictionaryTargetType(pt))
						inner = CollectionTypeCache.GetDictionaryValueType(pt);

					map[p.Name] = new PropertyAccessor(
						p.Name,
						pt,
						BuildGetter(type, p),
						BuildSetter(type, p),
						p.CanWrite,
						inner);
				}

				return map;
			}

			private static Func<object, object?> BuildGetter(Type type, PropertyInfo prop)
			{
				// Compiles obj => (object)((T)obj).Prop; a value-type result comes back boxed.
				var param = Expression.Parameter(typeof(object), "obj");
				var convert = Expression.Convert(param, type);
				var propAccess = Expression.Property(convert, prop);
				var conv = Expression.Convert(propAccess, typeof(object));
				return Expression.Lambda<Func<object, object?>>(conv, param).Compile();
			}

			private static Action<object, object?> BuildSetter(Type type, PropertyInfo prop)
			{
				// A no-op setter for read-only properties lets the delegate always be present;
				// callers still check CanWrite before relying on it.
				if (!prop.CanWrite)
					return (_, _) => { };

				var objParam = Expression.Parameter(typeof(object), "obj");
				var valParam = Expression.Parameter(typeof(object), "val");
				// A value type is unboxed in place, so the property is set inside the box rather
				// than on a copy.
				var convert = type.IsValueType ? Expression.Unbox(objParam, type) : Expression.Convert(objParam, type);
				var propAccess = Expression.Property(convert, prop);
				// The value is cast to the property type. A null passed for a non-nullable value
				// type, or a value of another type, makes the setter throw, so callers pass
				// ConvertValue results or GetDefaultValue.
				var convVal = Expression.Convert(valParam, prop.PropertyType);
				var assign = Expression.Assign(propAccess, convVal);
				return Expression.Lambda<Action<object, object?>>(assign, objParam, valParam).Compile();
			}
		}

		private static class DefaultValueCache
		{
			private static readonly ConcurrentDictionary<Type, object> Cache = new ConcurrentDictionary<Type, object>();

			/// <summary>
			/// Activator.CreateInstance on a value type gives its zeroed value, which is boxed once
			/// and reused. GetDefaultValue only asks for non-nullable value types.
			/// </summary>
			public static object Get(Type type) => Cache.GetOrAdd(type, Activator.CreateInstance);
		}

		private static class ExpressionMapper
		{
			/// <summary>
			/// Keyed weakly by the source lambda instance, so a lambda's entries go away when the
			/// lambda is collected. The inner dictionary holds one rewritten lambda per target
			/// Expression&lt;&gt; type.
			/// </summary>
			private static readonly ConditionalWeakTable<LambdaExpression, ConcurrentDictionary<Type, LambdaExpression>> Cache = new ConditionalWeakTable<LambdaExpression, ConcurrentDictionary<Type, LambdaExpression>>();

			public static LambdaExpression Map(LambdaExpression source, Type targetType)
			{
				var nestedCache = Cache.GetOrCreateValue(source);
				return nestedCache.GetOrAdd(targetType, _ => Build(source, targetType));
			}

			private static LambdaExpression Build(LambdaExpression source, Type targetType)
			{
				// targetType is Expression<TDelegate>, so argument 0 is the delegate type, and its
				// Invoke method gives the new parameter types. For example, x => x.Age > 3 over
				// one type, mapped to Expression<Func<Other,bool>>, gets a parameter x of type
				// Other.
				var delegateType = targetType.GetGenericArguments()[0];
				var invokeMethod = delegateType.GetMethod("Invoke")!;
				var parameters = invokeMethod.GetParameters();

				// Only the counts must match; parameter types are taken from the target delegate,
				// and names from the source lambda.
				if (parameters.Length != source.Parameters.Count)
					throw new InvalidOperationException("Parameter count mismatch in expressions.");

				var paramMap = new Dictionary<ParameterExpression, ParameterExpression>();
				var newParams = new ParameterExpression[parameters.Length];
				for (var i = 0; i < parameters.Length; i++)
				{
					newParams[i] = Expression.Parameter(parameters[i].ParameterType, source.Parameters[i].Name);
					paramMap[source.Parameters[i]] = newParams[i];
				}

				var visitor = new ParameterVisitor(paramMap);
				var newBody = visitor.Visit(source.Body);
				return Expression.Lambda(delegateType, newBody, newParams);
			}

			private sealed class ParameterVisitor : ExpressionVisitor
			{
				private readonly Dictionary<ParameterExpression, ParameterExpression> _paramMap;

				public ParameterVisitor(Dictionary<ParameterExpression, ParameterExpression> paramMap)
				{
					_paramMap = paramMap;
				}

				protected override Expression VisitParameter(ParameterExpression node)
				{
					// Only the source lambda's own parameters are swapped; any other parameter
					// passes through unchanged.
					return _paramMap.TryGetValue(node, out var newParam) ? newParam : base.VisitParameter(node);
				}

				protected override Expression VisitMember(MemberExpression node)
				{
					var newExpr = Visit(node.Expression);
					if (newExpr == node.Expression)
						return base.VisitMember(node);

					// When the inner expression changed, the member is looked up again by name on
					// the new type, ignoring case, and the first match is used. If no such member
					// exists, this throws.
					var newMemberInfo = newExpr?.Type.GetMember(node.Member.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase).FirstOrDefault();
					if (newMemberInfo == null)
						throw new InvalidOperationException($"Member '{node.Member.Name}' not found on type '{newExpr?.Type.Name}'.");

					return Expression.MakeMemberAccess(newExpr, newMemberInfo);
				}
			}
		}

		private static class CollectionTypeCache
		{
			private static readonly ConcurrentDictionary<Type, Type> ListElemCache = new ConcurrentDictionary<Type, Type>();
			private static readonly ConcurrentDictionary<Type, (Type Key, Type Val)> DictTypeCache = new ConcurrentDictionary<Type, (Type, Type)>();

			public static Type GetListElementType(Type type)
			{
				return ListElemCache.GetOrAdd(type, t =>
				{
					// For an array, the element type is read directly.
					if (t.IsArray)
						return t.GetElementType() ?? typeof(object);

					// The type itself is looked at too, since an interface's GetInterfaces() does
					// not hold it. Types with no IEnumerable<T> fall back to object as the element
					// type.
					var ienum = t.GetInterfaces().Prepend(t).FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
					return ienum?.GetGenericArguments()[0] ?? typeof(object);
				});
			}

			public static Type GetDictionaryKeyType(Type type) => DictTypeCache.GetOrAdd(type, ResolveDictTypes).Key;

			public static Type GetDictionaryValueType(Type type) => DictTypeCache.GetOrAdd(type, ResolveDictTypes).Val;

			private static (Type Key, Type Val) ResolveDictTypes(Type type)
			{
				// A type with no generic dictionary interface, such as a Hashtable, gets object
				// for both the key and the value type.
				var genArgs = type.GetInterfaces().Prepend(type).FirstOrDefault(i => i.IsGenericType && DictInterfaces.Contains(i.GetGenericTypeDefinition()))?.GetGenericArguments() ?? [typeof(object), typeof(object)];

				return (genArgs[0], genArgs[1]);
			}
		}

		private static class CtorCache
		{
			private static readonly ConcurrentDictionary<Type, Func<object>> Cache = new ConcurrentDictionary<Type, Func<object>>();

			/// <summary>
			/// The compiled constructor runs on every call, so each Create returns a new instance.
			/// </summary>
			public static object Create(Type type) => Cache.GetOrAdd(type, BuildCtor)();

			private static Func<object> BuildCtor(Type type)
			{
				if (type == typeof(string))
					return () => string.Empty;

				// Interfaces cannot be constructed, so a concrete default is chosen, for example
				// List<int> for IReadOnlyList<int>. Any other interface falls through and throws
				// below.
				if (type.IsInterface && type.IsGenericType)
				{
					var gtd = type.GetGenericTypeDefinition();
					var args = type.GetGenericArguments();

					if (ListInterfaces.Contains(gtd))
						return Expression.Lambda<Func<object>>(Expression.New(typeof(List<>).MakeGenericType(args))).Compile();

					if (DictInterfaces.Contains(gtd))
						return Expression.Lambda<Func<object>>(Expression.New(typeof(Dictionary<,>).MakeGenericType(args))).Compile();

					if (gtd == typeof(ISet<>))
						return Expression.Lambda<Func<object>>(Expression.New(typeof(HashSet<>).MakeGenericType(args))).Compile();
				}

				// Only a public parameterless constructor is found. Value types usually have none
				// to reflect, which is why they take the Activator path.
				var ctor = type.GetConstructor(Type.EmptyTypes);
				if (ctor == null)
				{
					// Value types without a reflected parameterless constructor are still created
					// through Activator; a Nullable<T> is created as its underlying T.
					if (type.IsValueType)
						return () => Activator.CreateInstance(Nullable.GetUnderlyingType(type) ?? type)!;
					throw new InvalidOperationException($"Type '{type.Name}' requires a parameterless constructor.");
				}

				return Expression.Lambda<Func<object>>(Expression.New(ctor)).Compile();
			}
		}

		/// <summary>
		/// The target is always a new instance; a null source leaves it with its freshly
		/// constructed values.
		/// </summary>
		public static TTarget Assign<TTarget, TSource>(TSource source) where TTarget : class, new() where TSource : class
		{
			var result = new TTarget();
			Assign(result, source);
			return result;
		}

		public static TTarget Sync<TTarget, TSource>(TSource source) where TTarget : class, new() where TSource : class
		{
			var result = new TTarget();
			Sync(result, source);
			return result;
		}

		/// <summary>
		/// Returns without doing anything when either argument is null. One context covers the
		/// whole graph, so shared and cyclic references are merged once.
		/// </summary>
		public static void Assign<TTarget, TSource>(TTarget target, TSource source) where TTarget : class where TSource : class
		{
			if (target == null || source == null)
				return;

			Merge(target, source, MergeMode.Assign, new MapContext());
		}

		public static void Sync<TTarget, TSource>(TTarget target, TSource source) where TTarget : class where TSource : class
		{
			if (target == null || source == null)
				return;

			Merge(target, source, MergeMode.Sync, new MapContext());
		}

		/// <summary>
		/// A null source gives null for reference and Nullable types, and the zero value for other
		/// value types.
		/// </summary>
		public static T? Map<T>(object? source)
		{
			return (T?)MapToType(source, typeof(T), new MapContext());
		}

		/// <summary>
		/// Items are mapped in order with one shared context. A null item stays as default(T) at
		/// the same position, and the list is presized when the source is an ICollection.
		/// </summary>
		public static IReadOnlyList<T?> MapList<T>(IEnumerable? source)
		{
			if (source == null)
				return Array.Empty<T?>();

			var list = source is ICollection col ? new List<T?>(col.Count) : new List<T?>();
			var ctx = new MapContext();
			var targetType = typeof(T);

			foreach (var item in source)
			{
				if (item == null)
				{
					list.Add(default);
					continue;
				}

				list.Add((T?)MapToType(item, targetType, ctx));
			}

			return list;
		}

		// --- DEAP КОНВЕРТОР ---
		private static object? MapToType(object? source, Type targetType, MapContext ctx)
		{
			// The checks run in order. Simple targets are tested before the collection branches,
			// so a string target is converted rather than enumerated.
			if (source == null)
				return GetDefaultValue(targetType);

			// An object target receives a simple value itself, or a deep copy of anything else as
			// that value's own runtime type.
			if (targetType == typeof(object))
				return IsSimple(source.GetType()) ? source : CloneInternal(source, ctx);

			// Маппинг Expression Trees
			if (IsExpressionType(targetType))
			{
				if (source is not LambdaExpression lambda)
					throw new ArgumentException("Source must be LambdaExpression.");

				return ExpressionMapper.Map(lambda, targetType);
			}

			// Маппинг Списка из Expressions -> List<TargetType>
			if (IsExpressionCollection(targetType, out var elemType))
			{
				if (source is not IEnumerable enumerable)
					throw new ArgumentException("Source must be IEnumerable.");

				var mappedItems = new List<object?>();
				// Items that are not lambdas are skipped, so the result can be shorter than the
				// source.
				foreach (var item in enumerable)
				{
					if (item is LambdaExpression lambda)
						mappedItems.Add(ExpressionMapper.Map(lambda, elemType!));
				}

				return ConstructCollection(targetType, elemType!, mappedItems);
			}

			if (IsSimple(targetType))
				return ConvertValue(source, targetType);

			if (source is IDictionary dict && IsDictionaryTargetType(targetType))
				return MapDictionaryToType(dict, targetType, ctx);

			if (source is IEnumerable ienum && IsListTargetType(targetType))
				return MapCollectionToType(ienum, targetType, ctx);

			// Any other target is built (or reused, if this source is already being merged higher
			// up) and then filled property by property.
			var target = CreateTarget(source, targetType, ctx);
			Merge(target, source, MergeMode.Assign, ctx);
			return target;
		}

		/// <summary>
		/// Produces a deep copy of the same runtime type; a simple value such as a string is
		/// returned as is.
		/// </summary>
		public static T? Clone<T>(T? source) where T : class
		{
			if (source == null)
				return null;
			return (T?)CloneInternal(source, new MapContext());
		}

		/// <summary>
		/// Entries come back in the order they are found, with paths rooted at "$".
		/// </summary>
		public static IReadOnlyList<DiffEntry> Diff(object? a, object? b)
		{
			var diffs = new List<DiffEntry>();
			DiffInternal(a, b, "$", new MapContext(diffs));
			return diffs;
		}
		#region Core logic (Assign/Sync/Clone/Diff)

		/// <summary>
		/// Copies source into target in place. Collections are tried first, then each property with
		/// the same name, then Sync clears what the source lacks.
		/// </summary>
		private static void Merge(object target, object source, MergeMode mode, MapContext ctx)
		{
			// Copying an instance onto itself has nothing to do.
			if (ReferenceEquals(target, source))
				return;

			// This pair is already done or in progress in this call, so returning here stops
			// infinite recursion on cycles.
			if (!ctx.Visited.Add(new RefPair(target, source)))
				return;

			// A collection target is filled element by element, so its own properties, such as
			// Count or Capacity, are never walked.
			if (TryMergeCollections(target, source, mode, ctx))
				return;

			// Registered before the properties are walked, so a nested back reference to this
			// source resolves to this same target through CreateTarget. Collection sources
			// returned above are never registered.
			ctx.Merging[source] = target;

			var tProps = AccessorCache.GetMap(target.GetType());
			var sProps = AccessorCache.GetMap(source.GetType());

			// Only names present on both types, compared without regard to case, are copied.
			foreach (var (name, srcProp) in sProps)
			{
				if (!tProps.TryGetValue(name, out var tgtProp))
					continue;

				var srcVal = srcProp.Getter(source);

				// A null source value clears the target property under Sync (to null or the type's
				// zero value); under Assign the target keeps its value.
				if (srcVal == null)
				{
					if (mode == MergeMode.Sync && tgtProp.CanWrite)
						tgtProp.Setter(target, GetDefaultValue(tgtProp.PropertyType));
					continue;
				}

				// For example, a source int 5 into a string property goes through ConvertValue and
				// becomes "5"; an enum property receiving "active" is parsed without regard to
				// case.
				var targetType = tgtProp.PropertyType;

				// An object or interface property takes a simple source value as it is.
				if (IsSimple(targetType) || (targetType.IsInstanceOfType(srcVal) && IsSimple(srcVal.GetType())))
				{
					if (tgtProp.CanWrite)
						tgtProp.Setter(target, ConvertValue(srcVal, targetType));
					continue;
				}

				// These helpers return false when the target property is not a list or dictionary
				// type; the value then falls through to the nested object merge below.
				if (srcVal is IList srcList && MergeListProperty(target, tgtProp, srcList, mode, ctx))
					continue;

				if (srcVal is IDictionary srcDict && MergeDictionaryProperty(target, tgtProp, srcDict, mode, ctx))
					continue;

				// An existing nested object is merged in place, so other references to it see the
				// changes. A read-only property that is null is left null.
				var tgtVal = tgtProp.Getter(target);
				if (tgtVal == null)
				{
					if (tgtProp.CanWrite)
					{
						// A Nullable<T> property is built from its underlying T, an object property
						// from a deep copy of the source value, and an interface or base class
						// property as the source value's own type. The new object is assigned only
						// after it has been filled.
						tgtVal = targetType == typeof(object) ? CloneInternal(srcVal, ctx) : CreateTarget(srcVal, targetType, ctx);
						Merge(tgtVal, srcVal, mode, ctx);
						tgtProp.Setter(target, tgtVal);
					}
				}
				else
				{
					Merge(tgtVal, srcVal, mode, ctx);
					// A struct value was merged into a boxed copy, so it is written back.
					if (targetType.IsValueType && tgtProp.CanWrite)
						tgtProp.Setter(target, tgtVal);
				}
			}

			// Target properties with no counterpart on the source are reset to their default
			// values; read-only ones are left untouched.
			if (mode == MergeMode.Sync)
			{
				foreach (var name in tProps.Keys)
				{
					if (!sProps.ContainsKey(name))
					{
						var p = tProps[name];
						if (p.CanWrite)
							p.Setter(target, GetDefaultValue(p.PropertyType));
					}
				}
			}

			// Removed once all properties are done, so Merging only ever holds sources on the
			// current recursion path.
			ctx.Merging.Remove(source);
		}

		private static object CloneInternal(object source, MapContext ctx)
		{
			// Simple values are returned as they are rather than copied.
			var type = source.GetType();

			if (IsSimple(type))
				return source;

			object clone;

			// Dictionaries are tested before lists, and each is rebuilt from cloned elements. The
			// Merge that follows then adds nothing for items whose pairs are already visited.
			if (source is IDictionary dict)
			{
				clone = CreateDictionary(type, dict, ctx);
			}
			else if (source is IList list)
			{
				clone = CreateArrayOrList(type, list, ctx);
			}
			else
			{
				clone = CreateTarget(source, type, ctx);
			}

			Merge(clone, source, MergeMode.Assign, ctx);
			return clone;
		}

		private static void DiffInternal(object? a, object? b, string path, MapContext ctx)
		{
			if (ReferenceEquals(a, b))
				return;

			// Exactly one side is null: a null first value means Added and a null second value
			// means Removed. The entry carries both values.
			if (a == null || b == null)
			{
				ctx.Diffs?.Add(new DiffEntry(path, a, b, a == null ? DiffKind.Added : DiffKind.Removed));
				return;
			}

			var type = a.GetType();
			// Different runtime types give one Modified entry for the whole value, and the
			// comparison does not descend into it.
			if (type != b.GetType())
			{
				ctx.Diffs?.Add(new DiffEntry(path, a, b, DiffKind.Modified));
				return;
			}

			// Simple values are compared with Equals; for example 3 against 4 at "$.Count" gives
			// one Modified entry.
			if (IsSimple(type))
			{
				if (!Equals(a, b))
					ctx.Diffs?.Add(new DiffEntry(path, a, b, DiffKind.Modified));
				return;
			}

			// The cycle guard comes after the simple check, so boxed simple values are never
			// tracked.
			if (!ctx.Visited.Add(new RefPair(a, b)))
				return;

			if (a is IDictionary da && b is IDictionary db)
			{
				// The union of both key sets is compared. A key on one side only compares a value
				// against null and so gives Added or Removed; the path uses the key's ToString.
				var keys = new HashSet<object>();
				foreach (DictionaryEntry kv in da)
					keys.Add(kv.Key);

				foreach (DictionaryEntry kv in db)
					keys.Add(kv.Key);

				foreach (var k in keys)
				{
					var va = k != null && da.Contains(k) ? da[k] : null;
					var vb = k != null && db.Contains(k) ? db[k] : null;
					DiffInternal(va, vb, $"{path}[{k}]", ctx);
				}
			}
			else if (a is IList la && b is IList lb)
			{
				// Lists are compared by index. For example, [1,2] against [1,2,3] gives one Added
				// entry at "$[2]" with new value 3, and an insertion at the front shows as changes
				// at every later index.
				var max = Math.Max(la.Count, lb.Count);
				for (var i = 0; i < max; i++)
				{
					var va = i < la.Count ? la[i] : null;
					var vb = i < lb.Count ? lb[i] : null;
					DiffInternal(va, vb, $"{path}[{i}]", ctx);
				}
			}
			else
			{
				// Every other object is compared property by property. A type with no readable
				// public properties produces no entries even when two instances differ.
				foreach (var p in AccessorCache.Get(type))
				{
					DiffInternal(p.Getter(a), p.Getter(b), path + "." + p.Name, ctx);
				}
			}
		}

		#endregion Core logic (Assign/Sync/Clone/Diff)

		#region Values / Types

		private static bool IsSimple(Type type)
		{
			// Nullable<T> counts as simple when its T does; primitives include bool, char and all
			// numeric types.
			type = Nullable.GetUnderlyingType(type) ?? type;
			return type.IsPrimitive || type.IsEnum || SimpleTypes.Contains(type);
		}

		private static object? ConvertValue(object? value, Type targetType)
		{
			if (value == null)
				return GetDefaultValue(targetType);

			var actualType = Nullable.GetUnderlyingType(targetType) ?? targetType;
			// A value already of the target type, after Nullable is unwrapped, is returned
			// unchanged.
			if (actualType.IsInstanceOfType(value))
				return value;

			if (actualType.IsEnum)
			{
				// Strings are parsed by name without regard to case; other values go through
				// Enum.ToObject, which gives 2 as an enum value even when no member equals 2.
				if (value is string s) return Enum.Parse(actualType, s, true);
				return Enum.ToObject(actualType, value);
			}

			// Unparseable text gives Guid.Empty rather than an exception. A DateTime is converted
			// directly; the date and time parses below use the invariant culture and do throw.
			if (actualType == typeof(Guid))
				return Guid.TryParse(value.ToString(), out var g) ? g : Guid.Empty;

			if (actualType == typeof(DateTimeOffset))
				return value is DateTimeOffset ? (DateTimeOffset)value : value is DateTime dt ? new DateTimeOffset(dt) : DateTimeOffset.Parse(value.ToString()!, CultureInfo.InvariantCulture);

			if (actualType == typeof(TimeSpan))
				return value is TimeSpan ? (TimeSpan)value : TimeSpan.Parse(value.ToString()!, CultureInfo.InvariantCulture);

			if (actualType == typeof(DateOnly))
				return value is DateOnly ? (DateOnly)value : value is DateTime dt ? DateOnly.FromDateTime(dt) : DateOnly.Parse(value.ToString()!, CultureInfo.InvariantCulture);

			if (actualType == typeof(TimeOnly))
				return value is TimeOnly ? (TimeOnly)value : value is DateTime dt ? TimeOnly.FromDateTime(dt) : TimeOnly.Parse(value.ToString()!, CultureInfo.InvariantCulture);

			if (actualType == typeof(Uri))
				return value is Uri uri ? uri : new Uri(value.ToString()!);

			if (actualType == typeof(Version))
				return value is Version ver ? ver : Version.Parse(value.ToString()!);

			// Bool text matches "1", "true", "yes" or "on" in any case; anything else, such as "Y"
			// or 0, gives false. A value that is already a bool was returned earlier.
			if (actualType == typeof(bool))
			{
				var lower = value.ToString()?.ToLowerInvariant();
				return lower == "1" || lower == "true" || lower == "yes" || lower == "on";
			}

			try
			{
				// Remaining IConvertible conversions use the invariant culture, so "3.5" becomes
				// the double 3.5. A failure such as "abc" into int is caught and gives the
				// default: 0, or null for int?.
				return Convert.ChangeType(value, actualType, CultureInfo.InvariantCulture);
			}
			catch
			{
				return GetDefaultValue(targetType);
			}
		}

		private static object? GetDefaultValue(Type type)
		{
			// Reference types and Nullable<T> get null; other value types get their cached zeroed
			// value.
			if (!type.IsValueType || Nullable.GetUnderlyingType(type) != null)
				return null;
			return DefaultValueCache.Get(type); // Кэшированный default(T)
		}

		#endregion Values / Types

		#region Type detection

		private static bool IsExpressionType(Type type) =>
			type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Expression<>);

		private static bool IsExpressionCollection(Type type, out Type? elemType)
		{
			elemType = null;
			// Strings are IEnumerable but are never treated as collections. The element type is
			// the array element or the first generic argument, for example
			// Expression<Func<A,bool>> for a List of them.
			if (!typeof(IEnumerable).IsAssignableFrom(type) || type == typeof(string))
				return false;

			elemType = type.IsArray
				? type.GetElementType()
				: type.GetGenericArguments().FirstOrDefault();

			return elemType != null && IsExpressionType(elemType);
		}

		private static bool IsListTargetType(Type type)
		{
			// Arrays, anything implementing non-generic IList, and the generic list interfaces all
			// count. A HashSet<T> matches none of these, so MapToType sends it to the object
			// branch, where TryMergeCollections fills it.
			return type.IsArray ||
				   typeof(IList).IsAssignableFrom(type) ||
				   (type.IsGenericType && ListInterfaces.Contains(type.GetGenericTypeDefinition()));
		}

		private static bool IsDictionaryTargetType(Type type)
		{
			return typeof(IDictionary).IsAssignableFrom(type) ||
				   (type.IsGenericType && DictInterfaces.Contains(type.GetGenericTypeDefinition()));
		}

		#endregion Type detection

		#region Collections merge

		private static bool TryMergeCollections(object target, object source, MergeMode mode, MapContext ctx)
		{
			// Arrays are checked before the IList branch because they are IList but have a fixed
			// length, so Add and RemoveAt cannot be used on them.
			if (target is Array arr && source is IList srcList)
			{
				var elemType = arr.GetType().GetElementType() ?? typeof(object);
				UpdateArrayFromList(arr, srcList, elemType, mode, ctx);
				return true;
			}

			// Кэшированный доступ к типам списков
			if (target is IList tList && source is IList sList)
			{
				var elemType = CollectionTypeCache.GetListElementType(target.GetType());
				MergeList(tList, sList, mode, ctx, elemType);
				return true;
			}

			// Кэшированный доступ к типам словарей
			if (target is IDictionary tDict && source is IDictionary sDict)
			{
				var valType = CollectionTypeCache.GetDictionaryValueType(target.GetType());
				MergeDictionary(tDict, sDict, mode, ctx, valType);
				return true;
			}

			// A set has no index, so it takes a mapped copy of each source item, after Sync has
			// cleared it.
			if (target is IEnumerable && source is IEnumerable srcItems)
			{
				var elemType = CollectionTypeCache.GetListElementType(target.GetType());
				// Set membership is tested by reflection against ISet<T>, and Clear and Add are
				// called through ICollection<T>. Under Assign the source items are only added, and
				// the set discards duplicates by its own equality.
				if (typeof(ISet<>).MakeGenericType(elemType).IsInstanceOfType(target))
				{
					var collType = typeof(ICollection<>).MakeGenericType(elemType);
					if (mode == MergeMode.Sync)
						collType.GetMethod("Clear")!.Invoke(target, null);
					var add = collType.GetMethod("Add")!;
					foreach (var item in srcItems)
						add.Invoke(target, [MapToType(item, elemType, ctx)]);
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Returns true when the property is an array or list type, even if nothing could be
		/// written, so Merge skips it; returns false for any other type.
		/// </summary>
		private static bool MergeListProperty(object targetObj, PropertyAccessor prop, IList sourceList, MergeMode mode, MapContext ctx)
		{
			var t = prop.PropertyType;
			// Кэшированный доступ
			var inner = prop.InnerType ?? CollectionTypeCache.GetListElementType(t);

			// A writable array property is replaced by a new array of the source's length. A
			// read-only one is updated in place and keeps its length.
			if (t.IsArray)
			{
				if (prop.CanWrite)
				{
					prop.Setter(targetObj, CreateArrayFromList(sourceList, inner, ctx));
				}
				else if (prop.Getter(targetObj) is Array arr)
				{
					UpdateArrayFromList(arr, sourceList, inner, mode, ctx);
				}
				return true;
			}

			// An existing list is merged in place; a null list on a writable property is created
			// through CtorCache, filled, and then assigned.
			if (IsListTargetType(t))
			{
				if (prop.Getter(targetObj) is IList tgt)
				{
					MergeList(tgt, sourceList, mode, ctx, inner);
				}
				else if (prop.CanWrite)
				{
					var newList = (IList)CtorCache.Create(t);
					MergeList(newList, sourceList, mode, ctx, inner);
					prop.Setter(targetObj, newList);
				}
				return true;
			}

			return false;
		}

		private static bool MergeDictionaryProperty(object targetObj, PropertyAccessor prop, IDictionary sourceDict, MergeMode mode, MapContext ctx)
		{
			var t = prop.PropertyType;
			// Кэшированный доступ
			var val = prop.InnerType ?? CollectionTypeCache.GetDictionaryValueType(t);

			if (IsDictionaryTargetType(t))
			{
				if (prop.Getter(targetObj) is IDictionary tgt)
				{
					MergeDictionary(tgt, sourceDict, mode, ctx, val);
				}
				else if (prop.CanWrite)
				{
					var newDict = (IDictionary)CtorCache.Create(t);
					MergeDictionary(newDict, sourceDict, mode, ctx, val);
					prop.Setter(targetObj, newDict);
				}
				return true;
			}

			return false;
		}

		private static object MapCollectionToType(IEnumerable source, Type targetType, MapContext ctx)
		{
			// Из кэша берем тип элемента (максимум производительности)
			var elemType = CollectionTypeCache.GetListElementType(targetType);

			// A list target is filled directly. An array needs its length first, so the items are
			// gathered into a list before the array is built.
			if (!targetType.IsArray)
			{
				var tgt = (IList)CtorCache.Create(targetType);
				foreach (var item in source)
					tgt.Add(item == null ? null : MapToType(item, elemType, ctx));
				return tgt;
			}

			var list = source is ICollection col ? new List<object?>(col.Count) : new List<object?>();
			foreach (var item in source)
				list.Add(item == null ? null : MapToType(item, elemType, ctx));

			return ConstructCollection(targetType, elemType, list);
		}

		private static object MapDictionaryToType(IDictionary source, Type targetType, MapContext ctx)
		{
			// Keys are mapped as well as values. Two source keys that convert to the same key
			// leave the last one, for example "1" and "01" into int keys.
			var target = (IDictionary)CtorCache.Create(targetType);
			// Кэшированные типы
			var keyType = CollectionTypeCache.GetDictionaryKeyType(targetType);
			var valType = CollectionTypeCache.GetDictionaryValueType(targetType);

			foreach (DictionaryEntry entry in source)
			{
				var convertedKey = MapToType(entry.Key, keyType, ctx);
				var convertedVal = entry.Value == null ? null : MapToType(entry.Value, valType, ctx);
				target[convertedKey!] = convertedVal;
			}
			return target;
		}

		/// <summary>
		/// Under Sync, trailing target items are removed first. The overlapping indexes are then
		/// updated in place, and the remaining source items are appended. For example, a target of
		/// 5 and a source of 3 end with 3 items under Sync, while Assign updates the first 3 and
		/// keeps the last 2.
		/// </summary>
		private static void MergeList(IList target, IList source, MergeMode mode, MapContext ctx, Type elemType)
		{
			var simple = IsSimple(elemType);
			var isObject = elemType == typeof(object);
			var defVal = GetDefaultValue(elemType);

			if (mode == MergeMode.Sync)
			{
				while (target.Count > source.Count)
					target.RemoveAt(target.Count - 1);
			}

			var common = Math.Min(target.Count, source.Count);
			for (var i = 0; i < common; i++)
			{
				var srcItem = source[i];
				// A null source item writes the element default. A non-simple source item is
				// merged into an existing target item, or mapped into a new one where the target
				// slot is null.
				if (srcItem == null)
				{
					target[i] = defVal;
				}
				else if (simple)
				{
					target[i] = ConvertValue(srcItem, elemType);
				}
				else if (isObject && IsSimple(srcItem.GetType()))
				{
					target[i] = srcItem;
				}
				else if (target[i] != null)
				{
					Merge(target[i]!, srcItem, mode, ctx);
				}
				else
				{
					target[i] = MapToType(srcItem, elemType, ctx);
				}
			}

			for (var i = common; i < source.Count; i++)
			{
				var srcItem = source[i];
				if (srcItem == null)
				{
					target.Add(defVal);
				}
				else if (simple)
				{
					target.Add(ConvertValue(srcItem, elemType));
				}
				else if (isObject && IsSimple(srcItem.GetType()))
				{
					target.Add(srcItem);
				}
				else
				{
					target.Add(MapToType(srcItem, elemType, ctx));
				}
			}
		}

		private static void MergeDictionary(IDictionary target, IDictionary source, MergeMode mode, MapContext ctx, Type valType)
		{
			var simple = IsSimple(valType);
			var isObject = valType == typeof(object);
			var defVal = GetDefaultValue(valType);
			// Keys are converted to the target's key type, and back to the source's to look them up.
			var keyType = CollectionTypeCache.GetDictionaryKeyType(target.GetType());

			// A target key is kept only if, once converted to the source's key type, it is found
			// in the source; an int key 1 is looked up as "1" in a string-keyed source.
			if (mode == MergeMode.Sync)
			{
				var srcKeyType = CollectionTypeCache.GetDictionaryKeyType(source.GetType());
				var keysToRemove = new List<object>();
				foreach (DictionaryEntry entry in target)
				{
					var key = entry.Key;
					var srcKey = ConvertValue(key, srcKeyType);
					if (srcKey == null || !source.Contains(srcKey))
						keysToRemove.Add(key);
				}

				foreach (var key in keysToRemove)
					target.Remove(key);
			}

			foreach (DictionaryEntry entry in source)
			{
				// A key that cannot be converted becomes the key type's default, for example "x"
				// becomes 0 for int keys, so several such keys can land on one entry.
				var key = ConvertValue(entry.Key, keyType)!;
				var value = entry.Value;

				if (value == null)
				{
					target[key] = defVal;
				}
				else if (simple)
				{
					target[key] = ConvertValue(value, valType);
				}
				else if (isObject && IsSimple(value.GetType()))
				{
					target[key] = value;
				}
				else if (target.Contains(key) && target[key] != null)
				{
					// An existing non-null value is merged in place instead of being replaced.
					Merge(target[key]!, value, mode, ctx);
				}
				else
				{
					target[key] = MapToType(value, valType, ctx);
				}
			}
		}

		#endregion Collections merge

		#region Internal helpers

		/// <summary>
		/// A source whose merge is still running higher up gets the target it is merged into, so a
		/// back reference, such as a child's parent, closes the cycle instead of recursing. A source
		/// that already is the type, such as a derived item in a list of its base type, is built as
		/// its own type so that its members are kept.
		/// </summary>
		private static object CreateTarget(object source, Type type, MapContext ctx)
		{
			if (ctx.Merging.TryGetValue(source, out var target) && type.IsInstanceOfType(target))
				return target;
			return CtorCache.Create(type.IsInstanceOfType(source) ? source.GetType() : type);
		}

		private static Array CreateArrayFromList(IList source, Type elemType, MapContext ctx)
		{
			// The array always has the source's exact length; each element is defaulted,
			// converted, kept as is, or mapped.
			var arr = Array.CreateInstance(elemType, source.Count);
			var simple = IsSimple(elemType);
			var isObject = elemType == typeof(object);
			var defVal = GetDefaultValue(elemType);

			for (var i = 0; i < source.Count; i++)
			{
				var item = source[i];
				if (item == null)
				{
					arr.SetValue(defVal, i);
				}
				else if (simple)
				{
					arr.SetValue(ConvertValue(item, elemType), i);
				}
				else if (isObject && IsSimple(item.GetType()))
				{
					arr.SetValue(item, i);
				}
				else
				{
					arr.SetValue(MapToType(item, elemType, ctx), i);
				}
			}

			return arr;
		}

		private static void UpdateArrayFromList(Array target, IList source, Type elemType, MergeMode mode, MapContext ctx)
		{
			var simple = IsSimple(elemType);
			var isObject = elemType == typeof(object);
			var defVal = GetDefaultValue(elemType);

			// Only the overlapping indexes are written, because the array cannot grow. For
			// example, with an array of 4 and a source of 6, source items 4 and 5 are dropped.
			var common = Math.Min(target.Length, source.Count);
			for (var i = 0; i < common; i++)
			{
				var srcItem = source[i];
				if (srcItem == null)
				{
					target.SetValue(defVal, i);
				}
				else if (simple)
				{
					target.SetValue(ConvertValue(srcItem, elemType), i);
				}
				else if (isObject && IsSimple(srcItem.GetType()))
				{
					target.SetValue(srcItem, i);
				}
				else
				{
					var tgtItem = target.GetValue(i);
					if (tgtItem != null)
					{
						Merge(tgtItem, srcItem, mode, ctx);
					}
					else
					{
						target.SetValue(MapToType(srcItem, elemType, ctx), i);
					}
				}
			}

			// Under Sync, slots past the source's length are reset: with an array of 4 and a
			// source of 2, indexes 2 and 3 become the element default. Assign keeps them.
			if (mode == MergeMode.Sync)
			{
				for (var i = source.Count; i < target.Length; i++)
					target.SetValue(defVal, i);
			}
		}

		private static object CreateArrayOrList(Type type, IList source, MapContext ctx)
		{
			// Items are cloned as their own runtime types, not converted to elemType, before the
			// new collection of the same type is built.
			var elemType = type.IsArray ? type.GetElementType()! : CollectionTypeCache.GetListElementType(type);
			var list = source is ICollection col ? new List<object?>(col.Count) : new List<object?>();

			foreach (var item in source)
				list.Add(item == null ? null : CloneInternal(item, ctx));

			return ConstructCollection(type, elemType, list);
		}

		private static object CreateDictionary(Type type, IDictionary source, MapContext ctx)
		{
			var dict = (IDictionary)CtorCache.Create(type);
			foreach (DictionaryEntry entry in source)
			{
				// Keys are reused as they are; only the values are deep-copied.
				dict[entry.Key] = entry.Value == null ? null : CloneInternal(entry.Value, ctx);
			}

			return dict;
		}

		private static object ConstructCollection(Type type, Type elemType, IList items)
		{
			// Arrays are created with the given element type and filled by CopyTo. Other
			// collections are constructed through CtorCache and filled with Add in order.
			if (type.IsArray)
			{
				var arr = Array.CreateInstance(elemType, items.Count);
				items.CopyTo(arr, 0);
				return arr;
			}

			var res = (IList)CtorCache.Create(type);
			foreach (var item in items)
				res.Add(item);
			return res;
		}

		#endregion Internal helpers
	}
}
