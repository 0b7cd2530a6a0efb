/*
 * Reads a tab-separated model file into a SingleModel and wraps it, with the selected objects, in
 * an OnionContainer. Runs a DDLScriptingModule with options taken from Name=value arguments, then
 * prints the actions it produced as an indented tree. Only ApplicationException, as raised for an
 * unknown option name, is turned into an error message and exit code 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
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
using Quest.Schema.Common.OnionMechanism.Layers;
using Quest.Schema.MSSQL.DDLScripting.Declarations.Items;
using Quest.Schema.MSSQL.Interfaces;
using Quest.Schema.MSSQL.Modules;
using VersionEditionDivisor = Quest.Schema.Common.Interfaces.TwoPartDivisor<Quest.Schema.Common.Interfaces.IntervalDivisor<System.Version>, Quest.Schema.Common.Interfaces.ArrayDivisor<Quest.Schema.MSSQL.Interfaces.ServerEngineEditions>>;

namespace Quest.Schema.MSSQL
{
    internal static class Program
    {
        private static readonly ModuleInfo host = new ModuleInfo("Program");

        private static int Main(string[] args)
        {
            try
            {
                OnionContainer container = Load(File.ReadAllLines(args[0]));
                DDLScriptingModule module = new DDLScriptingModule();
                // Arguments after the file are Name=value. A value bool.TryParse accepts is stored
                // as a bool and anything else goes through int.Parse, e.g. ScriptIndexes=false or
                // ModelSlotNumber=0.
                foreach (string[] pair in args.Skip(1).Select(arg => arg.Split('=', 2)))
                    module.Options.Set(FindOption(pair[0]), bool.TryParse(pair[1], out bool flag) ? flag : (object)int.Parse(pair[1]));
                // The module's layers go on top, so GetHigherValue then finds the value the module
                // stored under OnionInfos.Actions.
                container.Add(module.Run(null, container));
                foreach (string line in Print(container.GetHigherValue<ActionManager>(OnionInfos.Actions)))
                    Console.WriteLine(line);
                return 0;
            }
            catch (ApplicationException e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }

        /// <summary>
        /// Looks the name up as a public static field in three option classes, in this order, and
        /// takes the first match; an unknown name throws ApplicationException, the one failure Main
        /// reports.
        /// </summary>
        private static Option FindOption(string name) =>
            new[] { typeof(CommonOptions.Module.DDLScripting), typeof(CommonOptions.Model.DDLScripting), typeof(Interfaces.Options.Model.DDLScripting) }
                .Select(type => type.GetField(name)?.GetValue(null) as Option)
                .FirstOrDefault(option => option != null) ?? throw new ApplicationException("Unknown option " + name);

        internal static OnionContainer Load(IEnumerable<string> lines)
        {
            SingleModel<VersionEditionDivisor, PropertyHolderContext> model = null;
            Dictionary<string, IModelObject> objects = new Dictionary<string, IModelObject>();
            SelectedObjectCollection selected = new SelectedObjectCollection();
            // Blank lines and lines starting with # are skipped; the rest are split on tabs.
            foreach (string[] fields in lines.Where(line => line.Length > 0 && !line.StartsWith('#')).Select(line => line.Split('\t')))
            {
                switch (fields[0])
                {
                    // A Divisor line with minimum version, maximum version and comma-separated
                    // editions such as Standard,Enterprise builds the model, so it must come
                    // before any object or Depend line.
                    case "Divisor":
                        model = new SingleModel<VersionEditionDivisor, PropertyHolderContext>(new VersionEditionDivisor(
                            new IntervalDivisor<Version>(Version.Parse(fields[1]), Version.Parse(fields[2])),
                            new ArrayDivisor<ServerEngineEditions>(fields[3].Split(',').Select(Enum.Parse<ServerEngineEditions>).ToArray())));
                        break;
                    case "Depend":
                        // The fourth field names a DependType static field: Strong,
                        // StrongDuringCreate or Weak. Both paths must already be loaded.
                        model.AddDepend(objects[fields[1]], objects[fields[2]], (DependType)typeof(DependType).GetField(fields[3]).GetValue(null));
                        break;
                    case "Select":
                        // Stores the object's path with its names boxed as object.
                        selected.Add(new SelectedObject(new SearchLevels<object>(objects[fields[1]].GetSearchLevels().Select(level => (level.TypeIndex, (object)level.Name)))));
                        break;
                    default:
                        // Any other tag is a NodeTypes name followed by a slash path, and the text
                        // before the last slash must be an object loaded earlier. For example,
                        // Table with db/dbo/t gets parent db/dbo and name t, while db has no
                        // parent.
                        int cut = fields[1].LastIndexOf('/');
                        ModelObject obj = model.AddObject(cut < 0 ? null : objects[fields[1][..cut]], (int)Enum.Parse<NodeTypes>(fields[0]), fields[1][(cut + 1)..]);
                        // The remaining fields are PropertyIds=value pairs, stored as strings,
                        // e.g. Owner=x sets property 1.
                        foreach (string[] property in fields.Skip(2).Select(field => field.Split('=', 2)))
                            obj.Properties[(short)Enum.Parse<PropertyIds>(property[0])] = property[1];
                        // Keyed by the full slash path, which later lines use to find parents and
                        // both ends of a dependency.
                        objects.Add(fields[1], obj);
                        break;
                }
            }
            OnionContainer container = new OnionContainer();
            // One layer holds the three inputs; the only source is named model.
            container.Add(new LayerList
            {
                { OnionInfos.Sources, Layer(new SourceInfoCollection { new SourceInfo("model") }) },
                { OnionInfos.Models, Layer(new SourceModelCollection { model }) },
                { OnionInfos.SelectedObjects, Layer(selected) }
            });
            return container;
        }

        internal static Layer Layer(object value) => new IndependentObjectLayer<object, object>(host, value);

        /// <summary>
        /// Prints each action as its name, object name and Property=value pairs, then its nested
        /// actions two spaces deeper, e.g. Create [dbo].[t] Owner=x followed by   Create
        /// [dbo].[t].[c]. Every action must be a DDLPropActionEdit or Cast throws.
        /// </summary>
        internal static IEnumerable<string> Print(ActionOwner owner, string indent = "") =>
            owner.Actions.Cast<DDLPropActionEdit>().SelectMany(action => Print(action, indent + "  ").Prepend(
                indent + action.Info.Name + " " + action.ObjectName + string.Concat(action.Properties.Select(property => $" {(PropertyIds)property.Key}={property.Value}"))));
    }
}
