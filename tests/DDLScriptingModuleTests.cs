/*
 * Runs DDLScriptingModule over models read by Program.Load and compares the printed action lines
 * with expected text. The sample script with default options is computed once as full. Most option
 * tests derive their expectation by dropping lines from it. Cycle and version cases build small
 * inline models with one shared header and no use-database line.
 */
using System;
using System.IO;
using System.Linq;
using Quest.Schema.Common.Interfaces;
using Quest.Schema.Common.Interfaces.Actions;
using Quest.Schema.Common.Interfaces.Actions.Layers;
using Quest.Schema.Common.Interfaces.OnionMechanism;
using Quest.Schema.Common.Interfaces.Sources;
using Quest.Schema.Common.Model;
using Quest.Schema.MSSQL;
using Quest.Schema.MSSQL.Modules;
using Quest.Shared.Processing;
using Xunit;
using static Quest.Schema.MSSQL.Interfaces.Options.Model.DDLScripting;

public class DDLScriptingModuleTests
{
    private static readonly OnionContainer sample = Program.Load(File.ReadAllLines("sample.model"));
    /// <summary>
    /// Must stay after sample, because static initializers run in textual order and an earlier
    /// placement would script a null container.
    /// </summary>
    private static readonly string[] full = Run(sample);

    /// <summary>
    /// Options are set before Run. The result's Actions layer holds the ActionManager that
    /// Program.Print turns into lines.
    /// </summary>
    private static string[] Run(OnionContainer container, params (Option, object)[] options)
    {
        DDLScriptingModule module = new DDLScriptingModule();
        foreach (var (option, value) in options)
            module.Options.Set(option, value);
        return Program.Print((ActionManager)module.Run(null, container)[OnionInfos.Actions].Value).ToArray();
    }

    /// <summary>
    /// Pipes become tabs and newlines split records. The field after Divisor is the version that
    /// each test varies, and lines are joined with "; " so one string can be asserted.
    /// </summary>
    private static string Run(string version, string model) => string.Join("; ", Run(Program.Load(
        ($"Divisor|{version}|16.0|Standard\nDatabase|Shop\nSchema|Shop/dbo\n{model}").Replace('|', '\t').Split('\n')), (GenerateUseDatabase, false)));

    /// <summary>
    /// Drops every line naming the item; for example, Without("BigOrders") removes its Create line
    /// and both Alter lines.
    /// </summary>
    private static string[] Without(string name) => full.Where(line => !line.Contains(name)).ToArray();

    [Fact]
    public void ScriptsTheSampleWithWhatItNeeds()
    {
        Assert.Equal("Use [Shop]; Create [dbo]; Create [dbo].[Orders]; " +
                     "  Create [dbo].[Orders].[Id] Definition=int NOT NULL IdentitySeed=1 IdentityIncrement=1; " +
                     "  Create [dbo].[Orders].[Total] Definition=money;   Create [dbo].[Orders].[PK_Orders] Definition=(Id); " +
                     "Create [dbo].[BigOrders] Definition=SELECT Id FROM dbo.Orders WHERE Total > 100; Alter [dbo].[BigOrders]; " +
                     "  Alter [dbo].[BigOrders] IsSchemaBound=True; Create [dbo].[Orders].[IX_Total] Definition=(Total)", string.Join("; ", full));
    }

    [Fact]
    public void OptionsLeaveOutNodesAndProperties()
    {
        Assert.Equal(Without("IX_Total"), Run(sample, (ScriptIndexes, false)));
        // Turning unique keys off as well changes nothing further for this sample, as the next
        // assert shows.
        Assert.Equal(Without("PK_Orders"), Run(sample, (ScriptPrimaryKeys, false), (ScriptUniqueKeys, false)));
        Assert.Equal(Without("PK_Orders"), Run(sample, (ScriptPrimaryKeys, false)));
        Assert.Equal(Without("Alter"), Run(sample, (ScriptBindings, false)));
        // Without identity, the Id column loses its seed and increment.
        Assert.Contains("  Create [dbo].[Orders].[Id] Definition=int NOT NULL", Run(sample, (ScriptIdentity, false)));
    }

    [Fact]
    public void DependOptionsChooseWhatIsScripted()
    {
        // With depend objects off, only the BigOrders lines remain, without the Orders table it
        // reads from.
        Assert.Equal(full.Where(line => line.Contains("BigOrders")).Prepend("Use [Shop]"),
                     Run(sample, (CommonOptions.Model.DDLScripting.IncludeDependObjects, false)));
        Assert.Equal(Without("BigOrders"), Run(sample, (CommonOptions.Model.DDLScripting.OnlyDepends, true)));
    }

    [Fact]
    public void CyclesGetAStubOrARecompile()
    {
        // A and B depend strongly on each other, so A is created bare and then altered with its
        // definition once B exists. The weak P–Q cycle instead ends with Q recompiled.
        Assert.Equal("Create [dbo]; Create [dbo].[A]; Create [dbo].[B]; Create [dbo].[Q]; Create [dbo].[P]; Alter [dbo].[A] Definition=A; Recompile [dbo].[Q]",
                     Run("11.0", "View|Shop/dbo/A|Definition=A\nView|Shop/dbo/B\nProcedure|Shop/dbo/P\nProcedure|Shop/dbo/Q\n" +
                         "Depend|Shop/dbo/A|Shop/dbo/B|Strong\nDepend|Shop/dbo/B|Shop/dbo/A|Strong\n" +
                         "Depend|Shop/dbo/P|Shop/dbo/Q|Weak\nDepend|Shop/dbo/Q|Shop/dbo/P|Weak\nSelect|Shop/dbo/A"));
    }

    [Fact]
    public void ChoosesTheModel()
    {
        // Slot 0 holds no model; the sample's model sits in slot 1.
        SourceInfoCollection sources = new SourceInfoCollection { new SourceInfo("other"), new SourceInfo("sample") };
        OnionContainer container = new OnionContainer();
        container.Add(new LayerList { { OnionInfos.Sources, Program.Layer(sources) },
            { OnionInfos.Models, Program.Layer(new SourceModelCollection { null, sample.GetHigherValue<SourceModelCollection>(OnionInfos.Models)[0] }) } });
        Assert.Equal("Selected objects are undefined", Assert.Throws<ApplicationException>(() => Run(container)).Message);
        container.Add(new LayerList { { OnionInfos.SelectedObjects, Program.Layer(sample.GetHigherValue<object>(OnionInfos.SelectedObjects)) } });
        // With objects selected but no slot chosen between two sources, Run throws. Either the
        // module option or SourceSlotNumber then picks slot 1.
        Assert.Equal("Can't select model", Assert.Throws<ApplicationException>(() => Run(container)).Message);
        Assert.Equal(full, Run(container, (CommonOptions.Module.DDLScripting.ModelSlotNumber, 1)));
        sources.SourceSlotNumber = 1;
        Assert.Equal(full, Run(container));
    }

    [Fact]
    public void DivisorDecidesExtraAndNewerProperties()
    {
        string model = "Synonym|Shop/dbo/S|Owner=bob\nSequence|Shop/dbo/Q|CurrentValue=5\nSelect|Shop/dbo";
        // Under 9.0, Owner is part of Create and CurrentValue is left out. Under 11.0, Owner moves
        // to its own Alter and CurrentValue appears.
        Assert.Equal("Create [dbo]; Create [dbo].[S] Owner=bob; Create [dbo].[Q]", Run("9.0", model));
        Assert.Equal("Create [dbo]; Create [dbo].[S]; Alter [dbo].[S] Owner=bob; Create [dbo].[Q] CurrentValue=5", Run("11.0", model));
    }

    [Fact]
    public void ProgressEndsAtHundredAndAbortGivesNull()
    {
        CallBack callback = new CallBack();
        new DDLScriptingModule().Run(callback, sample);
        Assert.Equal(100, callback.Percent);
        callback.IsAborted = true;
        // An aborted callback makes Run return null instead of a result.
        Assert.Null(new DDLScriptingModule().Run(callback, sample));
    }
}
