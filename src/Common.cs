/*
 * Defines the shared schema model and its plumbing: a tree of named, typed objects kept in a
 * SingleModel and addressed by SearchLevels paths, a queue of DDL script items ordered by parent
 * paths and dependencies, and nested actions collected under an ActionManager. Modules receive an
 * OnionContainer, read earlier values by OnionInfo key, and return a LayerList. Once that list is
 * added to the container, its values shadow earlier ones for the same key. Options map Option keys
 * to values and fall back to each key's default. SearchLevels compare by content, so equal paths
 * built separately find the same dictionary entry, set member or queued item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quest.Schema.Common.Interfaces;
using Quest.Schema.Common.Interfaces.Actions;
using Quest.Schema.Common.Interfaces.Actions.Layers;
using Quest.Schema.Common.Interfaces.Dependencies;
using Quest.Schema.Common.Interfaces.Model;
using Quest.Schema.Common.Interfaces.OnionMechanism;
using Quest.Schema.Common.Interfaces.Tree.Search;
using Quest.Schema.Common.Model.DependSearch;
using Quest.Schema.Common.OnionMechanism.Layers;
using Quest.Shared;
using Quest.Shared.Processing;

namespace Quest.Schema.Common.Interfaces
{
    public abstract record Divisor;

    public record TwoPartDivisor<TFirst, TSecond>(TFirst First, TSecond Second) : Divisor;

    public record IntervalDivisor<T>(T Min, T Max) : Divisor;

    public record ArrayDivisor<T>(params T[] Items) : Divisor;

    /// <summary>
    /// Options are looked up by reference, since Option does not override Equals; two Options built
    /// with the same default are distinct keys.
    /// </summary>
    public class Option(object defaultValue)
    {
        internal object DefaultValue { get; } = defaultValue;
    }

    public class Options
    {
        private readonly Dictionary<Option, object> values = new Dictionary<Option, object>();

        /// <summary>
        /// Returns the set value or the Option's default, cast to T. The cast throws
        /// InvalidCastException when the stored type differs, e.g. Get&lt;bool&gt; on a value set
        /// as a boxed int.
        /// </summary>
        public T Get<T>(Option option) => (T)(values.TryGetValue(option, out object value) ? value : option.DefaultValue);

        /// <summary>
        /// Setting the same Option again overwrites its earlier value.
        /// </summary>
        public void Set(Option option, object value) => values[option] = value;
    }

    public static class CommonOptions
    {
        public static class Module
        {
            public static class DDLScripting
            {
                public static readonly Option ModelSlotNumber = new Option(null);
            }
        }

        public static class Model
        {
            public static class DDLScripting
            {
                public static readonly Option OnlyDepends = new Option(false);
                public static readonly Option IncludeDependObjects = new Option(true);
            }
        }
    }
}

namespace Quest.Schema.Common.Interfaces.Messaging
{
    public class Message
    {
    }
}

namespace Quest.Schema.Common.Interfaces.OnionMechanism
{
    /// <summary>
    /// Carries no data; each instance serves only as a distinct dictionary key in a LayerList.
    /// </summary>
    public class OnionInfo
    {
    }

    public static class OnionInfos
    {
        public static readonly OnionInfo Sources = new OnionInfo(), Models = new OnionInfo(),
            SelectedObjects = new OnionInfo(), Divisor = new OnionInfo(), Actions = new OnionInfo();
    }

    public record ModuleInfo(string Name);

    public class OnionContainer
    {
        private readonly List<LayerList> layerLists = new List<LayerList>();

        public void Add(LayerList layers) => layerLists.Add(layers);

        /// <summary>
        /// Takes the last added list that holds the key, so a later LayerList shadows the same key
        /// in earlier ones. Returns default(T) when no list has the key; a stored value of another
        /// type throws InvalidCastException.
        /// </summary>
        public T GetHigherValue<T>(OnionInfo info)
        {
            LayerList layers = layerLists.LastOrDefault(list => list.ContainsKey(info));
            return ReferenceEquals(layers, null) ? default : (T)layers[info].Value;
        }
    }
}

namespace Quest.Schema.Common.Interfaces.Actions.Layers
{
    public class LayerList : Dictionary<OnionInfo, Layer>
    {
    }
}

namespace Quest.Schema.Common.OnionMechanism.Layers
{
    public abstract class Layer
    {
        public abstract object Value { get; }
    }

    public class IndependentObjectLayer<TBase, TValue> : Layer where TValue : TBase
    {
        public IndependentObjectLayer(ModuleInfo module, TValue value)
        {
            Value = value;
        }

        public override object Value { get; }
    }
}

namespace Quest.Schema.Common.OnionMechanism.Modules
{
    public enum ModuleConfigurations
    {
        InnerOptionsAndDivisor
    }

    public abstract class ModuleWithActionManager
    {
        protected ModuleWithActionManager(ProviderPlatforms platform, ModuleConfigurations configuration)
        {
        }

        public abstract ModuleInfo Info { get; }

        public Options Options { get; } = new Options();

        /// <summary>
        /// Each call passes a new, empty ActionManager, so actions never carry over between runs;
        /// RunProcess fills it and returns the layers to add to the container.
        /// </summary>
        public LayerList Run(ICallBack callback, OnionContainer container) => RunProcess(callback, container, new ActionManager());

        protected abstract LayerList RunProcess(ICallBack callback, OnionContainer container, ActionManager manager);

        /// <summary>
        /// Wraps the manager under OnionInfos.Actions, the key Program reads back with
        /// OnionContainer.GetHigherValue.
        /// </summary>
        protected LayerList GenerateLayers(ActionManager manager) =>
            new LayerList { { OnionInfos.Actions, new IndependentObjectLayer<ActionManager, ActionManager>(Info, manager) } };
    }
}

namespace Quest.Schema.Common.Interfaces.Sources
{
    public record SourceInfo(string Name);

    public class SourceInfoCollection : List<SourceInfo>
    {
        /// <summary>
        /// Null means no source is chosen; otherwise it is an index into this list.
        /// </summary>
        public int? SourceSlotNumber { get; set; }

        /// <summary>
        /// Null when no slot is set; an index outside 0..Count-1 throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public SourceInfo Source => SourceSlotNumber == null ? null : this[SourceSlotNumber.Value];

        /// <summary>
        /// Every valid index, 0 to Count-1; empty for an empty collection.
        /// </summary>
        public IEnumerable<int> Slots => Enumerable.Range(0, Count);
    }
}

namespace Quest.Schema.Common.Interfaces.Compare
{
    public record SelectedObject(SearchLevels<object> Levels);

    public class SelectedObjectCollection : List<SelectedObject>
    {
        /// <summary>
        /// Converts each name with ToString, keeping null names null and type indexes unchanged.
        /// </summary>
        public IEnumerable<SearchLevels<string>> ToLevels() => this.Select(obj => obj.Levels.ToStrongTyped());
    }
}

namespace Quest.Schema.Common.Interfaces.Tree.Search
{
    /// <summary>
    /// The path of an object from the root: one (type index, name) a level.
    /// </summary>
    public class SearchLevels<T> : List<(int TypeIndex, T Name)>
    {
        public SearchLevels()
        {
        }

        public SearchLevels(IEnumerable<(int TypeIndex, T Name)> levels)
            : base(levels)
        {
        }

        /// <summary>
        /// Throws ArgumentOutOfRangeException on an empty path.
        /// </summary>
        public int LastLevelTypeIndex => this[Count - 1].TypeIndex;

        /// <summary>
        /// Copies all but the last level; on an empty path Take(-1) yields an empty path.
        /// </summary>
        public SearchLevels<T> GetParentLevels() => new SearchLevels<T>(this.Take(Count - 1));

        /// <summary>
        /// True only for a strict prefix: [(Database,db),(Schema,dbo)] is a parent of
        /// [(Database,db),(Schema,dbo),(Table,t)], but no path is its own parent.
        /// </summary>
        public bool CheckIsParent(SearchLevels<T> parent) => parent.Count < Count && parent.SequenceEqual(this.Take(parent.Count));

        public SearchLevels<string> ToStrongTyped() => new SearchLevels<string>(this.Select(level => (level.TypeIndex, level.Name?.ToString())));

        /// <summary>
        /// Content equality makes separately built paths interchangeable as keys; names compare
        /// with their default equality, which for strings is ordinal and case-sensitive.
        /// </summary>
        public override bool Equals(object obj) => obj is SearchLevels<T> other && this.SequenceEqual(other);

        /// <summary>
        /// Folds every level into the hash so equal paths hash equally; a path must not be changed
        /// while it is a key in a dictionary or set, or lookups will miss it.
        /// </summary>
        public override int GetHashCode() => this.Aggregate(0, (hash, level) => HashCode.Combine(hash, level));
    }
}

namespace Quest.Schema.Common.Interfaces.Model
{
    public interface IModelObject
    {
        string Name { get; }
        int TypeIndex { get; }
        int ParentTypeIndex { get; }
        IModelObject Parent { get; }
        List<IModelObject> Children { get; }
        bool HasChildren { get; }
        Dictionary<short, object> Properties { get; }
        int Link { get; }
        SearchLevels<string> GetSearchLevels();
    }

    public record PropertyInfo(short Id);
}

namespace Quest.Schema.Common.Interfaces.Dependencies
{
    [Flags]
    public enum DependSearcherOption
    {
        DirectParentDepend = 1,
        BackDepend = 2,
        /// <summary>
        /// Holds bits 4 and 2, so HasFlag(ChildrenBackDepend) needs both bits, and passing it also
        /// makes HasFlag(BackDepend) true.
        /// </summary>
        ChildrenBackDepend = 6
    }

    /// <summary>
    /// Record equality compares both flags, so a DependType equals Strong, StrongDuringCreate or
    /// Weak exactly when its flags match.
    /// </summary>
    public record DependType(bool IsStrong, bool IsStrongDuringCreate)
    {
        public static readonly DependType Strong = new DependType(true, false),
            StrongDuringCreate = new DependType(false, true), Weak = new DependType(false, false);
    }
}

namespace Quest.Schema.Common.Model.DependSearch
{
    public record Depend(SearchLevels<string> DependObject, DependType Type);
}

namespace Quest.Schema.Common.Model
{
    public class SourceModelCollection : List<object>
    {
    }

    public class PropertyHolderContext
    {
    }

    public class ModelObject(IModelObject parent, int typeIndex, string name, int link) : IModelObject
    {
        public string Name { get; } = name;
        public int TypeIndex { get; } = typeIndex;
        /// <summary>
        /// 0 for a root object, which has no parent.
        /// </summary>
        public int ParentTypeIndex => ReferenceEquals(Parent, null) ? 0 : Parent.TypeIndex;
        public IModelObject Parent { get; } = parent;
        public List<IModelObject> Children { get; } = new List<IModelObject>();
        public bool HasChildren => Children.Count > 0;
        public Dictionary<short, object> Properties { get; } = new Dictionary<short, object>();
        public int Link { get; } = link;

        /// <summary>
        /// A root starts a new list; any other object appends its own level to the list its parent
        /// returns. For t under dbo under db the result is [(Database,db),(Schema,dbo),(Table,t)].
        /// </summary>
        public SearchLevels<string> GetSearchLevels()
        {
            SearchLevels<string> levels = ReferenceEquals(Parent, null) ? new SearchLevels<string>() : Parent.GetSearchLevels();
            levels.Add((TypeIndex, Name));
            return levels;
        }
    }

    /// <summary>
    /// Keeps every object three ways: in add order, where the index is the object's Link; by path;
    /// and its dependencies by Link.
    /// </summary>
    public class SingleModel<TDivisor, TContext>(TDivisor divisor) where TDivisor : Divisor
    {
        private readonly List<IModelObject> objects = new List<IModelObject>();
        private readonly Dictionary<SearchLevels<string>, IModelObject> objectsByLevels = new Dictionary<SearchLevels<string>, IModelObject>();
        private readonly Dictionary<int, List<Depend>> depends = new Dictionary<int, List<Depend>>();

        public TDivisor Divisor { get; } = divisor;

        public ModelObject AddObject(IModelObject parent, int typeIndex, string name)
        {
            // Link is the count before adding, so objects[Link] is this object and links run 0, 1,
            // 2 in add order.
            ModelObject obj = new ModelObject(parent, typeIndex, name, objects.Count);
            parent?.Children.Add(obj);
            objects.Add(obj);
            // Dictionary.Add throws ArgumentException when another object already has this path,
            // e.g. two children of one parent with the same type and name.
            objectsByLevels.Add(obj.GetSearchLevels(), obj);
            return obj;
        }

        /// <summary>
        /// Stores the dependency's path, not the object, keyed by the dependent object's Link;
        /// adding the same pair twice keeps both entries.
        /// </summary>
        public void AddDepend(IModelObject obj, IModelObject dependObj, DependType type)
        {
            if (!depends.ContainsKey(obj.Link))
                depends[obj.Link] = new List<Depend>();
            depends[obj.Link].Add(new Depend(dependObj.GetSearchLevels(), type));
        }

        /// <summary>
        /// Returns an empty list for an object with no recorded dependencies.
        /// </summary>
        public IEnumerable<Depend> GetDepends(IModelObject obj) => depends.GetValueOrDefault(obj.Link, new List<Depend>());

        /// <summary>
        /// Null when no object has that path, such as a path ending in a property level.
        /// </summary>
        public IModelObject GetObject(SearchLevels<string> levels) => objectsByLevels.GetValueOrDefault(levels);

        /// <summary>
        /// Throws ArgumentOutOfRangeException for a link outside 0..Count-1.
        /// </summary>
        public IModelObject GetObjectByLink(int link) => objects[link];

        /// <summary>
        /// Returns the first object in add order whose path has level+1 entries: level 0 finds the
        /// first root, level 1 the first object one step below a root. Returns null when no object
        /// is that deep.
        /// </summary>
        public IModelObject GetObjectByTreeLevel(byte level) => objects.FirstOrDefault(obj => obj.GetSearchLevels().Count == level + 1);
    }
}

namespace Quest.Schema.Common.Model.DDLScripting
{
    public enum DDLScriptItemType
    {
        Create,
        Alter,
        Property,
        MultiProperty,
        InlineProperty,
        InlineMultiProperty,
        OmniProperty,
        Custom,
        CircularCreate,
        CircularAlter,
        Remove,
        Recompile
    }

    public class DDLScriptItem(SearchLevels<string> levels, DDLScriptItemType type, DDLScriptItem parent = null)
    {
        public SearchLevels<string> Levels { get; } = levels;
        public DDLScriptItemType Type { get; } = type;
        public DDLScriptItem Parent { get; } = parent;
        public bool Completed { get; set; }
        public bool IsChild => !ReferenceEquals(Parent, null);
        /// <summary>
        /// Follows Parent links to the top item; an item without a parent is its own main parent.
        /// </summary>
        public DDLScriptItem MainParent => IsChild ? Parent.MainParent : this;
    }

    public record Collision(SearchLevels<string> Obj, List<SearchLevels<string>> Sequence);

    /// <summary>
    /// getDepends gives, for a path, the paths that must be scripted before it; GetSorted calls it
    /// once per item.
    /// </summary>
    public class DDLScriptItemCollection(Func<SearchLevels<string>, IEnumerable<SearchLevels<string>>> getDepends)
    {
        private readonly List<DDLScriptItem> items = new List<DDLScriptItem>();

        public bool TryGetObj(SearchLevels<string> levels, out DDLScriptItem item)
        {
            // Matches on path alone, so when a Create and an Alter are both queued for an object,
            // the first queued one is returned.
            item = items.FirstOrDefault(added => added.Levels.Equals(levels));
            return !ReferenceEquals(item, null);
        }

        public bool TryAdd(DDLScriptItem item)
        {
            // Rejects only an item with the same type and path, so one object can have both a
            // Create and an Alter queued; each call scans the whole list.
            if (items.Any(added => added.Type == item.Type && added.Levels.Equals(item.Levels)))
                return false;
            items.Add(item);
            return true;
        }

        /// <summary>
        /// All items, each after the items of its parent levels and of what it needs; a cycle is
        /// cut where it closes.
        /// </summary>
        public List<DDLScriptItem> GetSorted()
        {
            // Groups items by path so each needed path yields every item queued for it; a path
            // with none yields an empty group.
            ILookup<SearchLevels<string>, DDLScriptItem> itemsByLevels = items.ToLookup(item => item.Levels);
            List<DDLScriptItem> sorted = new List<DDLScriptItem>();
            HashSet<DDLScriptItem> visited = new HashSet<DDLScriptItem>();

            void Visit(DDLScriptItem item)
            {
                // Marking before recursion stops cycles. For A needing B and B needing A, Visit(A)
                // marks A, then Visit(B) finds A marked and returns, so B is added first, then A.
                if (!visited.Add(item))
                    return;
                // Each strict prefix of the path, shortest first: for [db,dbo,t] the paths [db]
                // and [db,dbo]. Levels must be non-empty, since Enumerable.Range throws on a count
                // of -1.
                IEnumerable<SearchLevels<string>> parentLevels = Enumerable.Range(1, item.Levels.Count - 1)
                    .Select(count => new SearchLevels<string>(item.Levels.Take(count)));
                // Parent paths are visited before dependencies; recursion depth grows with the
                // longest chain.
                foreach (DDLScriptItem before in parentLevels.Concat(getDepends(item.Levels)).SelectMany(levels => itemsByLevels[levels]))
                    Visit(before);
                sorted.Add(item);
            }

            // Starting points go in queue order, which decides the order of unrelated items.
            items.ForEach(Visit);
            return sorted;
        }
    }
}

namespace Quest.Schema.Common.Model.DDLScripting.Items
{
    public class DDLScriptItemProperty(SearchLevels<string> levels, PropertyInfo propertyInfo, object value)
        : DDLScriptItem(levels, DDLScriptItemType.Property)
    {
        public PropertyInfo PropertyInfo { get; } = propertyInfo;
        public object Value { get; } = value;
    }

    public abstract class DDLScriptItemCustom<TContext>(SearchLevels<string> levels, DDLScriptItemType type)
        : DDLScriptItem(levels, type)
    {
        public abstract void Script(TContext context);
    }
}

namespace Quest.Schema.Common.Interfaces.Actions
{
    /// <summary>
    /// Create builds a new action and receives this ActionInfo as its argument.
    /// </summary>
    public record ActionInfo(string Name, Func<ActionInfo, ActionOwner> Create);

    public abstract class ActionOwner
    {
        public List<ActionOwner> Actions { get; } = new List<ActionOwner>();

        /// <summary>
        /// Only builds the action. It joins Actions when SaveAction is called, so an action that is
        /// never saved is not kept.
        /// </summary>
        public ActionOwner CreateAction(ActionInfo info) => info.Create(info);

        /// <summary>
        /// Appends in call order, which is the order Program prints.
        /// </summary>
        public virtual void SaveAction(ActionOwner action) => Actions.Add(action);
    }

    public class ActionManager : ActionOwner
    {
        /// <summary>
        /// Starts as identity, so saved actions are stored unchanged until a handler is set.
        /// </summary>
        private Func<ActionOwner, ActionOwner> saveHandling = action => action;

        /// <summary>
        /// Replaces any earlier handler rather than chaining it.
        /// </summary>
        public void SetSaveHandling(Func<ActionOwner, ActionOwner> handling) => saveHandling = handling;

        /// <summary>
        /// Stores the handler's return value, so the handler may alter or swap the action. Only
        /// actions saved directly on the manager pass through it; actions nested in other actions
        /// do not.
        /// </summary>
        public override void SaveAction(ActionOwner action) => base.SaveAction(saveHandling(action));
    }
}
