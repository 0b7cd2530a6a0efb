/*
 * Holds the shared state of one DDL scripting pass over a SingleModel and turns model objects into
 * actions and queued script items. Filters decide which objects and properties take part:
 * excludedNodes by (parent type, type), scriptProperties and extraProperties by (type, property
 * id). AddToCollection and ScriptStub queue items in SyncCollection, whose ordering asks
 * GetDepends for each item's recorded dependencies. The Script* methods build DDLPropActionEdit
 * actions, nest a table's required children inside them, and save them to ActionManager. Push, Pop
 * and StackContains track the paths currently being worked on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quest.Schema.Common.Interfaces;
using Quest.Schema.Common.Interfaces.Actions;
using Quest.Schema.Common.Interfaces.Dependencies;
using Quest.Schema.Common.Interfaces.Messaging;
using Quest.Schema.Common.Interfaces.Model;
using Quest.Schema.Common.Interfaces.Sources;
using Quest.Schema.Common.Interfaces.Tree.Search;
using Quest.Schema.Common.Model;
using Quest.Schema.Common.Model.DependSearch;
using Quest.Schema.Common.Model.DDLScripting;
using Quest.Schema.Common.Model.DDLScripting.Items;
using Quest.Schema.MSSQL.ActionGen;
using Quest.Schema.MSSQL.DDLScripting.Declarations.Items;
using Quest.Schema.MSSQL.Interfaces;
using Quest.Shared.Filtering;
using Quest.Shared.Processing;
using VersionEditionDivisor = Quest.Schema.Common.Interfaces.TwoPartDivisor<Quest.Schema.Common.Interfaces.IntervalDivisor<System.Version>, Quest.Schema.Common.Interfaces.ArrayDivisor<Quest.Schema.MSSQL.Interfaces.ServerEngineEditions>>;

namespace Quest.Schema.MSSQL.DDLScripting
{
    public sealed class DDLScriptingContext
    {
        /// <summary>
        /// Tables script these child kinds inside their own Create action rather than as separate
        /// items.
        /// </summary>
        private static readonly NodeTypes[] requiredChildTypes =
            { NodeTypes.Column, NodeTypes.PrimaryKey, NodeTypes.UniqueKey, NodeTypes.CheckConstraint, NodeTypes.DefaultConstraint };

        private readonly ICallBack callback;
        private readonly FilterList<int, int> excludedNodes;
        private readonly FilterList<int, short> scriptProperties, extraProperties;
        private readonly HashSet<SearchLevels<string>> onlyDependsObjects = new HashSet<SearchLevels<string>>();
        /// <summary>
        /// A list rather than a set, so GetStackSequence keeps push order; Pop removes the first
        /// equal path.
        /// </summary>
        private readonly List<SearchLevels<string>> stack = new List<SearchLevels<string>>();

        public DDLScriptingContext(ICallBack callback, SingleModel<VersionEditionDivisor, PropertyHolderContext> model, SourceInfo source,
                                   VersionEditionDivisor divisor, ActionManager manager, FilterList<int, int> excludedNodes,
                                   FilterList<int, short> scriptProperties, FilterList<int, short> extraProperties, Options options)
        {
            this.callback = callback;
            this.excludedNodes = excludedNodes;
            this.scriptProperties = scriptProperties;
            this.extraProperties = extraProperties;
            Model = model;
            ActionManager = manager;
            Options = options;
            // Orders queued items after the objects they back-depend on. A path with no model
            // object, such as a property item's, gets no dependencies, because GetDepends returns
            // an empty list for null.
            SyncCollection = new DDLScriptItemCollection(levels =>
                GetDepends(Model.GetObject(levels), DependSearcherOption.BackDepend).Select(depend => depend.DependObject));
        }

        public SingleModel<VersionEditionDivisor, PropertyHolderContext> Model { get; }
        public ActionManager ActionManager { get; }
        public Options Options { get; }
        public ObjectToActionGenerator ActionGenerator { get; } = new ObjectToActionGenerator();
        public HashSet<SearchLevels<string>> HandledObjects { get; } = new HashSet<SearchLevels<string>>();
        public DDLScriptItemCollection SyncCollection { get; }
        public bool IsAborted => callback.IsAborted;

        public void AddOnlyDependsObjects(IEnumerable<SearchLevels<string>> levels) => onlyDependsObjects.UnionWith(levels);

        public bool IsOnlyDepends(SearchLevels<string> levels) => onlyDependsObjects.Contains(levels);

        /// <summary>
        /// True when the path is marked handled or any queued item, whatever its type, has exactly
        /// this path.
        /// </summary>
        public bool IsHandled(SearchLevels<string> levels) => HandledObjects.Contains(levels) || SyncCollection.TryGetObj(levels, out _);

        /// <summary>
        /// Database objects are never scripted here. A primary or unique key is also left out when
        /// KeyConstraint is excluded under its parent type, e.g. excludedNodes holding (Table,
        /// KeyConstraint) drops a table's primary and unique keys.
        /// </summary>
        public bool IsScriptingSupported(IModelObject obj) =>
            obj.TypeIndex != (int)NodeTypes.Database && !excludedNodes.Contains(obj.ParentTypeIndex, obj.TypeIndex) &&
            !((obj.TypeIndex == (int)NodeTypes.PrimaryKey || obj.TypeIndex == (int)NodeTypes.UniqueKey) &&
              excludedNodes.Contains(obj.ParentTypeIndex, (int)NodeTypes.KeyConstraint));

        /// <summary>
        /// Only tables have required children; children that fail IsScriptingSupported are not
        /// among them.
        /// </summary>
        public IEnumerable<IModelObject> GetRequiredChildren(IModelObject obj) =>
            obj.TypeIndex != (int)NodeTypes.Table ? Enumerable.Empty<IModelObject>() :
                obj.Children.Where(child => requiredChildTypes.Contains((NodeTypes)child.TypeIndex) && IsScriptingSupported(child));

        /// <summary>
        /// Every child not returned above, including a required-kind child that fails
        /// IsScriptingSupported; Except also drops repeated entries.
        /// </summary>
        public IEnumerable<IModelObject> GetExtraChildren(IModelObject obj) => obj.Children.Except(GetRequiredChildren(obj));

        public DDLScriptItem AddToCollection(IModelObject obj, DDLScriptItem parent)
        {
            SearchLevels<string> levels = obj.GetSearchLevels();
            DDLScriptItem item = new DDLScriptItem(levels, DDLScriptItemType.Create, parent);
            SyncCollection.TryAdd(item);
            // Properties in extraProperties and not in scriptProperties become their own items one
            // level below the object, so GetSorted places them after its Create.
            foreach (var property in obj.Properties.Where(property => extraProperties.Contains(obj.TypeIndex, property.Key) &&
                                                                      !scriptProperties.Contains(obj.TypeIndex, property.Key)))
            {
                // The extra level uses the property id as type index, e.g. Owner on [db,dbo,t]
                // gives [..., (1, Owner)]. Property ids are below every NodeTypes value, so this
                // path never equals an object's path.
                SearchLevels<string> propertyLevels = new SearchLevels<string>(levels) { (property.Key, ((PropertyIds)property.Key).ToString()) };
                SyncCollection.TryAdd(new DDLScriptItemProperty(propertyLevels, new PropertyInfo(property.Key), property.Value));
            }
            return item;
        }

        public IEnumerable<Depend> GetDepends(IModelObject obj, DependSearcherOption option, Func<int, IEnumerable<int>> getChildren = null)
        {
            List<Depend> depends = new List<Depend>();
            // A null object, e.g. from GetObject on an unknown path, has no dependencies.
            if (ReferenceEquals(obj, null))
                return depends;
            // The parent counts as a strong dependency.
            if (option.HasFlag(DependSearcherOption.DirectParentDepend) && !ReferenceEquals(obj.Parent, null))
                depends.Add(new Depend(obj.Parent.GetSearchLevels(), DependType.Strong));
            if (option.HasFlag(DependSearcherOption.BackDepend))
                depends.AddRange(Model.GetDepends(obj));
            // ChildrenBackDepend is bits 4 and 2, so the BackDepend branch above was also taken.
            // Each child listed by getChildren is searched with the same option, recursing through
            // its own children.
            if (option.HasFlag(DependSearcherOption.ChildrenBackDepend) && !ReferenceEquals(getChildren, null))
            {
                foreach (int link in getChildren(obj.Link))
                    depends.AddRange(GetDepends(Model.GetObjectByLink(link), option, getChildren));
            }
            return depends;
        }

        public bool CanRefreshItem(int typeIndex) => typeIndex == (int)NodeTypes.View || typeIndex == (int)NodeTypes.Procedure;

        public void Push(SearchLevels<string> levels) => stack.Add(levels);

        public void Pop(SearchLevels<string> levels) => stack.Remove(levels);

        public bool StackContains(SearchLevels<string> levels) => stack.Contains(levels);

        public List<SearchLevels<string>> GetStackSequence() => new List<SearchLevels<string>>(stack);

        /// <summary>
        /// Saves a Create of the object with its required children inside; returns those children's levels.
        /// </summary>
        public List<SearchLevels<string>> ScriptCreate(IModelObject obj, List<Message> messages) =>
            Script(ActionManager, ScriptActions.Infos.Create, obj, true);

        /// <summary>
        /// The path must name a model object; a null from GetObject fails inside Script when its
        /// path is read.
        /// </summary>
        public List<SearchLevels<string>> ScriptAlter(SearchLevels<string> levels) =>
            Script(ActionManager, ScriptActions.Infos.Alter, Model.GetObject(levels), true);

        /// <summary>
        /// Creates the object without its body, and queues an Alter that adds the body once the
        /// cycle's other objects exist.
        /// </summary>
        public void ScriptStub(SearchLevels<string> levels, Collision collision)
        {
            // Properties carrying the Body mask are left out of this Create. The queued Alter does
            // not clash with the object's Create item, since TryAdd matches on type and path.
            Script(ActionManager, ScriptActions.Infos.Create, Model.GetObject(levels), false);
            SyncCollection.TryAdd(new DDLScriptItem(levels, DDLScriptItemType.Alter));
        }

        private List<SearchLevels<string>> Script(ActionOwner owner, ActionInfo info, IModelObject obj, bool withBody,
                                                  List<SearchLevels<string>> children = null)
        {
            // Collects the paths of every nested required child across the recursion and returns
            // them to the top caller.
            children ??= new List<SearchLevels<string>>();
            // The cast needs info's factory to build a DDLPropActionEdit, as every
            // ScriptActions.Infos entry does.
            DDLPropActionEdit action = (DDLPropActionEdit)owner.CreateAction(info);
            action.SetObject(ActionGenerator.NormalizeObjectName(info, obj.GetSearchLevels()));
            foreach (var property in obj.Properties)
            {
                // Properties listed in either filter are left off this action; the extraProperties
                // ones get their own items in AddToCollection. When withBody is false, properties
                // that BitWorker.ContainsBitMask matches against PropertyTypeIds.Body are also
                // skipped, such as Definition, declared as Body | 1.
                if (!scriptProperties.Contains(obj.TypeIndex, property.Key) && !extraProperties.Contains(obj.TypeIndex, property.Key) &&
                    (withBody || !BitWorker.ContainsBitMask(property.Key, (int)PropertyTypeIds.Body)))
                    action.Properties.SetProperty(new PropertyInfo(property.Key), property.Value);
            }
            foreach (IModelObject child in GetRequiredChildren(obj))
            {
                children.Add(child.GetSearchLevels());
                // The child's action is created on and saved into the parent action, so it nests
                // there and bypasses the manager's save handling.
                Script(action, info, child, withBody, children);
            }
            // Saved after its children, so the owner receives the action complete.
            owner.SaveAction(action);
            return children;
        }
    }
}
