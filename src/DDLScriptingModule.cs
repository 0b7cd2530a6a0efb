/*
 * Turns a selection of database objects from one source model into DDL actions, in two passes over
 * a shared DDLScriptingContext. RunProcess reads the sources, models, selection and divisor from
 * the onion container and picks one model. It turns the scripting options into node-type and
 * property filters for the context. AddObjectToCollection then walks each selected object into the
 * context's SyncCollection, optionally with its parent table and dependencies, and attaches
 * required children to their parent item. ScriptItem scripts the collection in sorted order,
 * creating strong dependencies first and breaking dependency cycles with stubs, and the
 * ActionManager's layers plus a divisor layer are returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quest.Schema.Common.Interfaces;
using Quest.Schema.Common.Interfaces.Actions;
using Quest.Schema.Common.Interfaces.Actions.Layers;
using Quest.Schema.Common.Interfaces.Compare;
using Quest.Schema.Common.Interfaces.Dependencies;
using Quest.Schema.Common.Interfaces.Model;
using Quest.Schema.Common.Interfaces.OnionMechanism;
using Quest.Schema.Common.Interfaces.Sources;
using Quest.Schema.Common.Interfaces.Tree.Search;
using Quest.Schema.Common.Model;
using Quest.Schema.Common.Model.DependSearch;
using Quest.Schema.Common.Model.DDLScripting;
using Quest.Schema.Common.Model.DDLScripting.Items;
using Quest.Schema.Common.OnionMechanism.Layers;
using Quest.Schema.Common.OnionMechanism.Modules;
using Quest.Schema.MSSQL.ActionConverter;
using Quest.Schema.MSSQL.ActionGen;
using Quest.Schema.MSSQL.DDLScripting;
using Quest.Schema.MSSQL.DDLScripting.Declarations.Items;
using Quest.Schema.MSSQL.Interfaces;
using Quest.Schema.MSSQL.Interfaces.Divisors;
using Quest.Shared.Filtering;
using Quest.Shared.Processing;
using DDLScriptingContext = Quest.Schema.MSSQL.DDLScripting.DDLScriptingContext;
using DDLScriptingOptions = Quest.Schema.MSSQL.Interfaces.Options.Model.DDLScripting;
using VersionEditionDivisor = Quest.Schema.Common.Interfaces.TwoPartDivisor<Quest.Schema.Common.Interfaces.IntervalDivisor<System.Version>, Quest.Schema.Common.Interfaces.ArrayDivisor<Quest.Schema.MSSQL.Interfaces.ServerEngineEditions>>;

namespace Quest.Schema.MSSQL.Modules
{
    /// <summary>
    /// DDL generator module
    /// </summary>
    internal sealed class DDLScriptingModule : ModuleWithActionManager
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public DDLScriptingModule()
            : base(Quest.Shared.ProviderPlatforms.MsSql, 
            ModuleConfigurations.InnerOptionsAndDivisor)
        {
        }

        /// <summary>
        /// The same module info is the owner of the divisor layer added at the end of RunProcess.
        /// </summary>
        public override ModuleInfo Info
        {
            get { return ModuleInfos.DDLActionGenerator; }
        }

        /// <summary>
        /// Main generator procedure
        /// </summary>
        /// <param name="container">Data container</param>
        protected override LayerList RunProcess(ICallBack callback, OnionContainer container, ActionManager manager)
        {
            // The callback is passed by ref, so InitCallBack may replace it before anything below
            // reads it.
            CallBack.InitCallBack(ref callback);

            SourceInfoCollection sources = container.GetHigherValue<SourceInfoCollection>(OnionInfos.Sources);
            SourceModelCollection models = container.GetHigherValue<SourceModelCollection>(OnionInfos.Models);
            SelectedObjectCollection objects = container.GetHigherValue<SelectedObjectCollection>(OnionInfos.SelectedObjects);
            // A null divisor stays null through the cast and is replaced by the model's divisor
            // further down. A divisor of any other divisor type makes this cast throw
            // InvalidCastException.
            var divisor = (VersionEditionDivisor)container.GetHigherValue<Divisor>(OnionInfos.Divisor);

            // Three steps are registered in order: setup, collecting objects, and scripting. They
            // match the three NextProcess calls below.
            MultiProcess progress = new MultiProcess(MultiProcessTypes.MultiStep, callback);
            progress.AddProcess(2);
            progress.AddProcess(6);
            progress.AddProcess(8);
            progress.BeginProcess();

            ICallBack currentProgress = progress.NextProcess();
            currentProgress.BeginProcess();

            // Every abort check in this method returns null instead of a layer list, so callers
            // must treat null as "aborted".
            if (callback.IsAborted)
                return null;

            if (ReferenceEquals(sources, null))
                throw new ApplicationException("Can't find sources");
            if (ReferenceEquals(models, null))
                throw new ApplicationException("Models is undefined");
            if (ReferenceEquals(objects, null))
                throw new ApplicationException("Selected objects are undefined");

            SingleModel<VersionEditionDivisor, PropertyHolderContext> model = null;
            SourceInfo source = null;
            // The model is chosen by priority. The ModelSlotNumber option comes first, then the
            // slot the sources mark as their own, then the only source if there is exactly one.
            // With two sources and neither slot set, model stays null and the exception below is
            // thrown. It is also thrown when the slot holds a model of another type, because the
            // as-cast yields null.
            int? moduleSlot = Options.Get<int?>(Common.Interfaces.CommonOptions.Module.DDLScripting.ModelSlotNumber);
            if (moduleSlot != null)
            {
                source = sources[moduleSlot.Value];
                model = models[moduleSlot.Value] as SingleModel<VersionEditionDivisor, PropertyHolderContext>;
            }
            else
            {
                if (sources.SourceSlotNumber != null)
                {
                    source = sources.Source;
                    model = models[sources.SourceSlotNumber.Value] as SingleModel<VersionEditionDivisor, PropertyHolderContext>;
                }
                else
                {
                    if (sources.Count == 1)
                    {
                        source = sources.First();
                        model = models[sources.Slots.First()] as SingleModel<VersionEditionDivisor, PropertyHolderContext>;
                    }
                }
            }
            if (ReferenceEquals(model, null))
                throw new ApplicationException("Can't select model");
            // A divisor taken from the container overrides the model's own divisor.
            if (ReferenceEquals(divisor, null))
                divisor = model.Divisor;

            if (callback.IsAborted)
                return null;

            // Each scripting option that is turned off adds its node type to this exclusion
            // filter, which is handed to the context.
            FilterList<int, int> excludedNodes = new FilterList<int, int>(true);
            if (!Options.Get<bool>(DDLScriptingOptions.ScriptCheckConstraints))
                excludedNodes.Add((int)NodeTypes.CheckConstraint);

            if (!Options.Get<bool>(DDLScriptingOptions.ScriptDefaultConstraints))
                excludedNodes.Add((int)NodeTypes.DefaultConstraint);

            if (!Options.Get<bool>(DDLScriptingOptions.ScriptExtendedProperties))
                excludedNodes.Add((int)NodeTypes.ExtendedProperty);

            if (!Options.Get<bool>(DDLScriptingOptions.ScriptIndexes))
                excludedNodes.Add((int)NodeTypes.IndexKey);

            if (!Options.Get<bool>(DDLScriptingOptions.ScriptPermissions))
                excludedNodes.Add((int)NodeTypes.Owner);

            // Key constraints are excluded as a whole only when both primary and unique keys are
            // off. Otherwise only the disabled kind is excluded: with primary keys on and unique
            // keys off, only UniqueKey is added.
            if (!Options.Get<bool>(DDLScriptingOptions.ScriptPrimaryKeys) &&
                !Options.Get<bool>(DDLScriptingOptions.ScriptUniqueKeys))
                excludedNodes.Add((int)NodeTypes.KeyConstraint);
            else
            {
                if (!Options.Get<bool>(DDLScriptingOptions.ScriptPrimaryKeys))
                    excludedNodes.Add((int)NodeTypes.PrimaryKey);
                if (!Options.Get<bool>(DDLScriptingOptions.ScriptUniqueKeys))
                    excludedNodes.Add((int)NodeTypes.UniqueKey);
            }
            
            if (!Options.Get<bool>(DDLScriptingOptions.ScriptStatistics))
                excludedNodes.Add((int)NodeTypes.Statistics);

            if (!Options.Get<bool>(DDLScriptingOptions.ScriptTriggers))
                excludedNodes.Add((int)NodeTypes.Trigger);

            if (!Options.Get<bool>(DDLScriptingOptions.ScriptRoleMembers))
                excludedNodes.Add((int)NodeTypes.RoleMember);

            // Two property filters are passed to the context. IsSchemaBound and
            // IsSchemaBoundReferencing always go into extraProperties, but into scriptProperties
            // only when bindings are off. The other disabled properties go into both filters.
            FilterList<int, short> scriptProperties = new FilterList<int, short>(true);
            FilterList<int, short> extraProperties = new FilterList<int, short>(true);

            // The owner and original-object extra properties, scoped to synonyms, are added only
            // when the More9 condition holds for the divisor.
            if (Divisors.Conditions.All.More9.IsTrue(divisor))
            {
                // These two-argument adds limit the Owner and OriginalObject entries to Synonym
                // nodes. The one-argument adds below apply to every node type.
                extraProperties.Add((int)NodeTypes.Synonym, (short)PropertyIds.Owner);
                extraProperties.Add((int)NodeTypes.Synonym, (short)PropertyIds.OriginalObject);
            }
            extraProperties.Add((short)PropertyIds.IsSchemaBound);
            extraProperties.Add((short)PropertyIds.IsSchemaBoundReferencing);

            if (callback.IsAborted)
                return null;

            if (!Options.Get<bool>(DDLScriptingOptions.ScriptBindings))
            {
                scriptProperties.Add((short)PropertyIds.IsSchemaBound);
                scriptProperties.Add((short)PropertyIds.IsSchemaBoundReferencing);
            }

            if (!Options.Get<bool>(DDLScriptingOptions.ScriptCollation))
            {
                scriptProperties.Add((short)PropertyIds.Collation);
                extraProperties.Add((short)PropertyIds.Collation);
            }

            if (!Options.Get<bool>(DDLScriptingOptions.ScriptIdentity))
            {
                scriptProperties.Add((short)PropertyIds.IdentitySeed);
                scriptProperties.Add((short)PropertyIds.IdentityIncrement);
                extraProperties.Add((short)PropertyIds.IdentitySeed);
                extraProperties.Add((short)PropertyIds.IdentityIncrement);
            }

            if (!Options.Get<bool>(DDLScriptingOptions.ScriptAuthorization))
            {
                scriptProperties.Add((short)PropertyIds.Owner);
                extraProperties.Add((short)PropertyIds.Owner);
            }

            if (!Options.Get<bool>(DDLScriptingOptions.ScriptSequenceCurrentValue))
            {
                scriptProperties.Add((short)PropertyIds.CurrentValue);
                extraProperties.Add((short)PropertyIds.CurrentValue);
            }

            // Every action saved to the manager from here on is passed through the converter's
            // Convert, which is bound to the chosen divisor.
            ActionVirtualConverter converter = new ActionVirtualConverter(divisor);
            manager.SetSaveHandling(converter.Convert);
            DDLScriptingContext context = 
                new DDLScriptingContext(callback, model, source, 
                                        divisor, manager, excludedNodes, scriptProperties, extraProperties, Options);
            // The selected objects are registered as only-depends here. AddObjectToCollection then
            // creates no items for them but can still follow their dependencies.
            if (context.Options.Get<bool>(Common.Interfaces.CommonOptions.Model.DDLScripting.OnlyDepends))
                context.AddOnlyDependsObjects(objects.ToLevels());

            if (callback.IsAborted)
                return null;

            currentProgress.EndProcess();
            currentProgress = progress.NextProcess();
            // Progress is computed with integer division. For example, the 3rd of 8 objects
            // reports 3 * 100 / 8 = 37. An empty selection never enters the loop, so it never
            // divides by zero.
            int current = 0;
            foreach (SelectedObject selectedObj in objects)
            {
                if (callback.IsAborted)
                    return null;

                // GetObject may return null; AddObjectToCollection ignores a null object.
                var obj = model.GetObject(selectedObj.Levels.ToStrongTyped());
                AddObjectToCollection(obj, null, context);

                if (callback.IsAborted)
                    return null;

                currentProgress.SendPercentCallBack(++current * 100 / objects.Count);
            }
            currentProgress.EndProcess();

            if (callback.IsAborted)
                return null;

            // The USE statement is generated after collection but before any item is scripted, so
            // it is saved to the manager ahead of every item action.
            if (context.Options.Get<bool>(DDLScriptingOptions.GenerateUseDatabase))
                ObjectToActionGenerator.GenerateUseDatabase(manager, model.GetObjectByTreeLevel((byte)ObjectLevel.Database).GetSearchLevels());

            currentProgress = progress.NextProcess();
            current = 0;
            // The sorted items are copied into a list because scripting can add new items to
            // SyncCollection, such as recompiles. The copy keeps this loop stable and lets the
            // next loop pick out only the added items.
            List<DDLScriptItem> scriptCollection = new List<DDLScriptItem>(context.SyncCollection.GetSorted());
            foreach (var item in scriptCollection)
            {
                if (callback.IsAborted)
                    return null;

                ScriptItem(item, context);

                if (callback.IsAborted)
                    return null;
                
                currentProgress.SendPercentCallBack(++current * 100 / scriptCollection.Count);
            }
            // Items that scripting added to SyncCollection (recompiles, alters after stubs) come last.
            foreach (var item in context.SyncCollection.GetSorted().Except(scriptCollection))
                ScriptItem(item, context);

            currentProgress.EndProcess();

            // The divisor actually used, whether from the container or from the model, is
            // published as its own layer for later modules.
            LayerList layers = GenerateLayers(manager);
            layers.Add(OnionInfos.Divisor, new IndependentObjectLayer<Divisor, Divisor>(Info, divisor));
            return layers;
        }

        /// <summary>
        /// Recursively adds an object and, depending on the options, its parent table, its
        /// dependencies and its children to the context's collection. The parent argument is
        /// non-null only for required children, which become child items of that parent.
        /// </summary>
        private static void AddObjectToCollection(IModelObject obj, DDLScriptItem parent, DDLScriptingContext context)
        {
            // Objects that are null or that the context cannot script are dropped without being
            // marked as handled.
            if (ReferenceEquals(obj, null) ||
                !context.IsScriptingSupported(obj))
                return;

            SearchLevels<string> levels = obj.GetSearchLevels();
            // This visited check stops repeated visits and endless recursion through cyclic
            // dependencies.
            if (context.IsHandled(levels))
                return;

            DDLScriptItem item = null;
            if (!context.IsOnlyDepends(levels))
                item = context.AddToCollection(obj, parent);

            // Objects that produce no item are recorded as handled, whether they are only-depends
            // or refused by AddToCollection, so they are not walked again.
            if (item == null)
                context.HandledObjects.Add(levels);

            if (context.Options.Get<bool>(Common.Interfaces.CommonOptions.Model.DDLScripting.IncludeDependObjects))
            {
                // A table's child object first pulls in its parent table, with no parent item.
                if (obj.ParentTypeIndex == (int)NodeTypes.Table)
                    AddObjectToCollection(obj.Parent, null, context);

                DependSearcherOption options = DependSearcherOption.DirectParentDepend;
                // Back dependencies are searched only for objects that got an item, and for
                // tables. An only-depends object therefore follows only its direct parent
                // dependencies.
                if (!ReferenceEquals(item, null) || obj.TypeIndex == (int)NodeTypes.Table)
                    options |= DependSearcherOption.BackDepend;
                foreach (var depend in context.GetDepends(obj, options))
                {
                    if (context.IsAborted)
                        return;

                    IModelObject dependObj = context.Model.GetObject(depend.DependObject);
                    AddObjectToCollection(dependObj, null, context);
                }
            }

            // Children are walked only for objects that produced an item. Required children are
            // attached to that item, while extra children are added as independent items.
            if (!ReferenceEquals(item, null))
            {
                foreach (var child in context.GetRequiredChildren(obj))
                {
                    if (context.IsAborted)
                        return;

                    AddObjectToCollection(child, item, context);
                }

                if (obj.HasChildren)
                {
                    foreach (var child in context.GetExtraChildren(obj))
                    {
                        if (context.IsAborted)
                            return;

                        AddObjectToCollection(child, null, context);
                    }
                }
            }
        }
        /// <summary>
        /// Scripting procedure
        /// </summary>
        /// <param name="item">Scripting item</param>
        /// <returns>Null on success, Collision if script collision is detected</returns>
        private static Collision ScriptItem(DDLScriptItem item, DDLScriptingContext context)
        {
            // A child item is scripted through its main parent, so the parent and its children are
            // created together.
            if (item.IsChild)
                item = item.MainParent;

            // Items already finished, directly or as part of another item's script, are skipped.
            if (item.Completed)
                return null;

            List<SearchLevels<string>> complexItems = null;
            switch (item.Type)
            {
                case DDLScriptItemType.Create:
                    {
                        var modelObj = context.Model.GetObject(item.Levels);
                        // The context stack holds the creates currently in progress. Finding this
                        // item on it means a cycle of strong dependencies, which is reported to
                        // the caller as a Collision.
                        if (context.StackContains(item.Levels))
                            return new Collision(item.Levels, context.GetStackSequence());
                        try
                        {
                            // Push and Pop are paired in try/finally, so the stack is restored
                            // even when a collision returns early or scripting throws.
                            context.Push(item.Levels);

                            List<Common.Interfaces.Messaging.Message> messages = new List<Common.Interfaces.Messaging.Message>();

                            // The lambda maps a link to the links of its required children, so
                            // dependencies of the children that will be scripted with this item
                            // count as well.
                            foreach (var depend in context.GetDepends(modelObj, DependSearcherOption.ChildrenBackDepend,
                                                                      (int link) => context.GetRequiredChildren(context.Model.GetObjectByLink(link)).Select(obj=>obj.Link)))
                            {
                                DDLScriptItem dependItem;
                                if (!context.SyncCollection.TryGetObj(depend.DependObject, out dependItem))
                                    continue;
                                if (dependItem.Completed)
                                    continue;
                                // A dependency is skipped when CheckIsParent holds between its
                                // levels and this item's levels.
                                if (dependItem.Levels.CheckIsParent(item.Levels))
                                    continue;
                                if (depend.Type.IsStrong ||
                                    depend.Type.IsStrongDuringCreate)
                                {
                                    // Example with A and B depending strongly on each other.
                                    // Scripting A pushes A and recurses into B, which recurses
                                    // into A and finds it on the stack: Collision(A). B returns
                                    // that collision because it is not B. Back in A, the collision
                                    // matches A, so B is scripted as a stub and marked completed,
                                    // and then A is created.
                                    Collision collision = ScriptItem(dependItem, context);
                                    if (ReferenceEquals(collision, null))
                                        continue;
                                    if (!item.Levels.Equals(collision.Obj))
                                        return collision;
                                    context.ScriptStub(dependItem.Levels, collision);
                                    dependItem.Completed = true;
                                }
                                else if (context.CanRefreshItem(item.Levels.LastLevelTypeIndex))
                                    context.SyncCollection.TryAdd(new DDLScriptItemRecompile(item.Levels));
                            }

                            complexItems = context.ScriptCreate(modelObj, messages);
                        }
                        finally
                        {
                            context.Pop(item.Levels);
                        }
                    }
                    break;
                case DDLScriptItemType.Property:
                case DDLScriptItemType.MultiProperty:
                case DDLScriptItemType.InlineProperty:
                case DDLScriptItemType.InlineMultiProperty:
                case DDLScriptItemType.OmniProperty:
                    {
                        // For properties whose type index carries the Body bit, the property
                        // change is nested inside an Alter of the parent object. The inner action
                        // is saved into that wrapper, and the wrapper is then saved to the
                        // manager.
                        DDLScriptItemProperty propItem = item as DDLScriptItemProperty;
                        DDLPropActionEdit actionAlter = null;
                        ActionOwner owner = context.ActionManager;
                        if (BitWorker.ContainsBitMask(propItem.Levels.LastLevelTypeIndex, (int)PropertyTypeIds.Body))
                        {
                            actionAlter = owner.CreateAction(ScriptActions.Infos.Alter) as DDLPropActionEdit;
                            actionAlter.SetObject(context.ActionGenerator.NormalizeObjectName(ScriptActions.Infos.Alter, propItem.Levels.GetParentLevels()));
                            owner = actionAlter;
                        }
                        DDLPropActionEdit action = owner.CreateAction(ScriptActions.Infos.Alter) as DDLPropActionEdit;
                        action.SetObject(context.ActionGenerator.NormalizeObjectName(ScriptActions.Infos.Alter, propItem.Levels));
                        action.Properties.SetProperty(propItem.PropertyInfo, propItem.Value);
                        owner.SaveAction(action);
                        if (!ReferenceEquals(actionAlter, null))
                            context.ActionManager.SaveAction(actionAlter);
                    }
                    break;
                case DDLScriptItemType.Custom:
                case DDLScriptItemType.CircularCreate:
                case DDLScriptItemType.CircularAlter:
                case DDLScriptItemType.Remove:
                case DDLScriptItemType.Recompile:
                    {
                        (item as DDLScriptItemCustom<DDLScriptingContext>).Script(context);
                    }
                    break;
                case DDLScriptItemType.Alter:
                    {
                        // Like ScriptCreate, ScriptAlter returns the levels of other items that
                        // its script already covers.
                        complexItems = context.ScriptAlter(item.Levels);
                    }
                    break;
                default:
                    throw new ApplicationException("Wrong logical branch.");
            }

            // Create recursion is guarded by the context stack, not by this flag, which is set
            // only after scripting succeeds.
            item.Completed = true;

            // Non-child items covered by a complex script are marked completed so they are not
            // scripted a second time. Child items are left alone because they are reached through
            // their main parent.
            if (!ReferenceEquals(complexItems, null))
            {
                foreach (var complexItem in complexItems)
                {
                    DDLScriptItem complexItemToCheck;
                    if (context.SyncCollection.TryGetObj(complexItem, out complexItemToCheck) &&
                        !complexItemToCheck.IsChild)
                        complexItemToCheck.Completed = true;
                }
            }
            return null;
        }
    }
}
