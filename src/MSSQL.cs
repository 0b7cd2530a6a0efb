/*
 * Declares the SQL Server node types, property ids and options, and the action side of scripting.
 * ActionInfos build DDLPropActionEdit actions, ObjectToActionGenerator formats their object names,
 * DDLScriptItemRecompile is a recompile script item, and ActionVirtualConverter strips properties
 * too new for the target version range. Each action carries a quoted object name and a property
 * dictionary keyed by property id. ActionVirtualConverter.Convert has the shape
 * ActionManager.SetSaveHandling takes and walks nested actions in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quest.Schema.Common.Interfaces;
using Quest.Schema.Common.Interfaces.Actions;
using Quest.Schema.Common.Interfaces.Model;
using Quest.Schema.Common.Interfaces.OnionMechanism;
using Quest.Schema.Common.Interfaces.Tree.Search;
using Quest.Schema.Common.Model.DDLScripting;
using Quest.Schema.Common.Model.DDLScripting.Items;
using Quest.Schema.MSSQL.ActionGen;
using Quest.Schema.MSSQL.DDLScripting.Declarations.Items;
using Quest.Schema.MSSQL.Interfaces;
using VersionEditionDivisor = Quest.Schema.Common.Interfaces.TwoPartDivisor<Quest.Schema.Common.Interfaces.IntervalDivisor<System.Version>, Quest.Schema.Common.Interfaces.ArrayDivisor<Quest.Schema.MSSQL.Interfaces.ServerEngineEditions>>;

namespace Quest.Schema.MSSQL.Interfaces
{
    public enum ServerEngineEditions
    {
        Personal = 1,
        Standard,
        Enterprise,
        Express,
        SqlDatabase
    }

    /// <summary>
    /// Node type indexes, all above short.MaxValue, so that a property level (whose type index is a
    /// property id) is told apart.
    /// </summary>
    public enum NodeTypes
    {
        Database = 0x10000,
        Schema,
        Table,
        Column,
        View,
        Procedure,
        Sequence,
        Role,
        /// <summary>
        /// Numbering restarts here, so CheckConstraint is 17039361 and RoleMember 17039371.
        /// </summary>
        Synonym = 17039360,
        CheckConstraint,
        DefaultConstraint,
        KeyConstraint,
        PrimaryKey,
        UniqueKey,
        IndexKey,
        Statistics,
        Trigger,
        ExtendedProperty,
        Owner,
        RoleMember
    }

    public enum PropertyTypeIds
    {
        /// <summary>
        /// A bit in property ids that marks body properties, which stub Creates leave out.
        /// </summary>
        Body = 0x4000
    }

    public enum PropertyIds : short
    {
        Owner = 1,
        OriginalObject,
        Collation,
        IdentitySeed,
        IdentityIncrement,
        CurrentValue,
        IsSchemaBoundReferencing,
        /// <summary>
        /// Definition is 0x4001; IsSchemaBound follows as 0x4002 and so also carries the Body bit,
        /// while Owner through IsSchemaBoundReferencing are 1 to 7.
        /// </summary>
        Definition = (short)PropertyTypeIds.Body | 1,
        IsSchemaBound
    }

    public enum ObjectLevel : byte
    {
        Database
    }

    public static class ModuleInfos
    {
        public static readonly ModuleInfo DDLActionGenerator = new ModuleInfo("DDLActionGenerator");
    }
}

namespace Quest.Schema.MSSQL.Interfaces.Options.Model
{
    public static class DDLScripting
    {
        /// <summary>
        /// Every flag defaults to true; Program sets them by field name.
        /// </summary>
        public static readonly Option ScriptCheckConstraints = new Option(true), ScriptDefaultConstraints = new Option(true),
            ScriptExtendedProperties = new Option(true), ScriptIndexes = new Option(true), ScriptPermissions = new Option(true),
            ScriptPrimaryKeys = new Option(true), ScriptUniqueKeys = new Option(true), ScriptStatistics = new Option(true),
            ScriptTriggers = new Option(true), ScriptRoleMembers = new Option(true), ScriptBindings = new Option(true),
            ScriptCollation = new Option(true), ScriptIdentity = new Option(true), ScriptAuthorization = new Option(true),
            ScriptSequenceCurrentValue = new Option(true), GenerateUseDatabase = new Option(true);
    }
}

namespace Quest.Schema.MSSQL.Interfaces.Divisors
{
    public class Condition(Func<VersionEditionDivisor, bool> check)
    {
        /// <summary>
        /// False for a null divisor, so check is never called with null.
        /// </summary>
        public bool IsTrue(VersionEditionDivisor divisor) => !ReferenceEquals(divisor, null) && check(divisor);
    }

    public static class Divisors
    {
        public static class Conditions
        {
            public static class All
            {
                /// <summary>
                /// Tests the lowest version of the range: a minimum of 10.0 passes, 9.0 does not.
                /// </summary>
                public static readonly Condition More9 = new Condition(divisor => divisor.First.Min.Major > 9);
            }
        }
    }
}

namespace Quest.Schema.MSSQL.DDLScripting.Declarations.Items
{
    public class PropertyHolder : Dictionary<short, object>
    {
        /// <summary>
        /// Overwrites any value already set for the same id.
        /// </summary>
        public void SetProperty(PropertyInfo info, object value) => this[info.Id] = value;
    }

    public class DDLPropActionEdit(ActionInfo info) : ActionOwner
    {
        public ActionInfo Info { get; } = info;
        public string ObjectName { get; private set; }
        public PropertyHolder Properties { get; } = new PropertyHolder();

        public void SetObject(string name) => ObjectName = name;
    }

    public class DDLScriptItemRecompile(SearchLevels<string> levels)
        : DDLScriptItemCustom<DDLScriptingContext>(levels, DDLScriptItemType.Recompile)
    {
        public override void Script(DDLScriptingContext context)
        {
            // Saved straight to the manager, so it passes through the manager's save handling.
            DDLPropActionEdit action = (DDLPropActionEdit)context.ActionManager.CreateAction(ScriptActions.Infos.Recompile);
            action.SetObject(context.ActionGenerator.NormalizeObjectName(ScriptActions.Infos.Recompile, Levels));
            context.ActionManager.SaveAction(action);
        }
    }
}

namespace Quest.Schema.MSSQL.ActionGen
{
    public static class ScriptActions
    {
        public static class Infos
        {
            /// <summary>
            /// Each factory builds a plain DDLPropActionEdit; callers cast CreateAction's result to
            /// that type.
            /// </summary>
            public static readonly ActionInfo Create = new ActionInfo("Create", info => new DDLPropActionEdit(info)),
                Alter = new ActionInfo("Alter", info => new DDLPropActionEdit(info)),
                Use = new ActionInfo("Use", info => new DDLPropActionEdit(info)),
                Recompile = new ActionInfo("Recompile", info => new DDLPropActionEdit(info));
        }
    }

    public class ObjectToActionGenerator
    {
        public static void GenerateUseDatabase(ActionManager manager, SearchLevels<string> levels)
        {
            DDLPropActionEdit action = (DDLPropActionEdit)manager.CreateAction(ScriptActions.Infos.Use);
            // Uses the path's first level as the database name, so the path must start at the
            // database.
            action.SetObject(Quote(levels[0].Name));
            manager.SaveAction(action);
        }

        /// <summary>
        /// Keeps only levels above Database, which drops the database level and property levels,
        /// and joins them quoted: [(Database,db),(Schema,dbo),(Table,t)] gives [dbo].[t].
        /// </summary>
        public string NormalizeObjectName(ActionInfo info, SearchLevels<string> levels) =>
            string.Join(".", levels.Where(level => level.TypeIndex > (int)NodeTypes.Database).Select(level => Quote(level.Name)));

        /// <summary>
        /// Doubles each closing bracket so the name stays one identifier: a]b becomes [a]]b].
        /// </summary>
        private static string Quote(string name) => "[" + name.Replace("]", "]]") + "]";
    }
}

namespace Quest.Schema.MSSQL.ActionConverter
{
    /// <summary>
    /// Removes from saved actions the properties that the divisor's lowest version lacks.
    /// </summary>
    public class ActionVirtualConverter(VersionEditionDivisor divisor)
    {
        /// <summary>
        /// The lowest version each listed property needs; properties not listed here are kept for
        /// any version.
        /// </summary>
        private static readonly Dictionary<short, Version> propertyVersions = new Dictionary<short, Version>
        {
            { (short)PropertyIds.OriginalObject, new Version(9, 0) },
            { (short)PropertyIds.CurrentValue, new Version(11, 0) }
        };

        public ActionOwner Convert(ActionOwner action)
        {
            // Without a divisor, actions pass through unchanged.
            if (ReferenceEquals(divisor, null))
                return action;
            if (action is DDLPropActionEdit edit)
                foreach (var property in propertyVersions.Where(property => property.Value > divisor.First.Min))
                    edit.Properties.Remove(property.Key);
            // Changes nested actions in place and returns the same instance.
            action.Actions.ForEach(nested => Convert(nested));
            return action;
        }
    }
}
