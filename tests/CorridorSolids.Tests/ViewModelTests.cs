/*
 * Checks the extraction dialog's view model without a window: its validation message and the order
 * of its rules, the step hint, adding section marks from typed text, and the options it hands to
 * the command. Corridor items get real object ids from a throwaway database, because marks are
 * scoped by a corridor's handle.
 */
using Autodesk.AutoCAD.DatabaseServices;
using CorridorSolids.Civil.Services;
using CorridorSolids.Civil.UI;
using Xunit;

namespace CorridorSolids.Tests;

// Checks are set before a view model is built: a change after that goes through WPF's
// CommandManager, which is absent on Linux.
public class ViewModelTests
{
    static List<CorridorItem> Corridors(params bool[] check)
    {
        var ids = NewIds(check.Length);
        return check.Select((c, i) => new CorridorItem(ids[i], "К" + (i + 1), "") { IsChecked = c }).ToList();
    }

    static List<ObjectId> NewIds(int n)
    {
        var db = new Database(true, true);
        using var tr = db.TransactionManager.StartTransaction();
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
        // Each appended polyline gets its own id and handle in the database.
        var ids = Enumerable.Range(0, n).Select(_ => ms.AppendEntity(new Polyline())).ToList();
        tr.Commit();
        return ids;
    }

    [Fact]
    public void Error_ReportsFirstBrokenRuleInOrder()
    {
        // With no corridors at all, that message wins over every other broken rule.
        var none = new ExtractViewModel(new CorridorItem[0]) { Step = "x", Shapes = false, Links = false, SelectedCorridors = true };
        Assert.Equal("В чертеже нет коридоров.", none.Error);

        var vm = new ExtractViewModel(Corridors(false, false)) { Step = "x", Shapes = false, Links = false, SelectedCorridors = true };
        Assert.Equal("Шаг обрезки — положительное число, м.", vm.Error);
        vm.Step = "-1";
        Assert.Equal("Шаг обрезки — положительное число, м.", vm.Error);
        // A comma decimal is read, so "0,4" breaks only the 0.5 m minimum.
        vm.Step = "0,4";
        Assert.Equal("Шаг обрезки не меньше 0,5 м.", vm.Error);
        vm.Step = "0.5";
        Assert.Equal("Отметьте, что извлекать: тела и/или связи.", vm.Error);
        vm.Links = true;
        Assert.Equal("Отметьте коридоры в списке или выберите их в чертеже.", vm.Error);
        vm.AllCorridors = true;
        Assert.Null(vm.Error);
        // Shapes alone are enough to extract, and one checked corridor satisfies the selection
        // rule.
        Assert.Null(new ExtractViewModel(Corridors(false, true)) { Step = "20", Shapes = true, SelectedCorridors = true }.Error);
    }

    /// <summary>
    /// A valid step, with a point or a comma, shows its first two pieces from station zero. Text
    /// that is not a positive number gives no hint.
    /// </summary>
    [Theory]
    [InlineData("20", "Участки от «круглых» пикетов: ПК 0+00 – ПК 0+20.00, ПК 0+20.00 – ПК 0+40.00 …")]
    [InlineData("2,5", "Участки от «круглых» пикетов: ПК 0+00 – ПК 0+02.50, ПК 0+02.50 – ПК 0+05.00 …")]
    [InlineData("abc", null)]
    [InlineData("0", null)]
    [InlineData("-20", null)]
    public void StepHint_ShowsFirstTwoPiecesOfAValidStep(string step, string hint)
        => Assert.Equal(hint, new ExtractViewModel(Corridors(true)) { Step = step }.StepHint);

    [Fact]
    public void AddSections_KeepsBadTokensAndDropsDuplicatesByScope()
    {
        var items = Corridors(true, true);
        // The dialog starts with one unscoped mark at 108.
        var vm = new ExtractViewModel(items, new[] { new SectionMark { Station = 108 } });

        // "ПК 1+08" is 108, a duplicate of the existing unscoped mark, so it is dropped, and 245.5
        // is added. The two unreadable tokens stay in the box and are named in the error.
        vm.NewSections = "ПК 1+08 zz; 2+45,5 12+100";
        vm.AddSectionsCommand.Execute(null);
        Assert.Equal("zz 12+100", vm.NewSections);
        Assert.Equal("Не распознано: zz 12+100. Пример: 1+08; 2+45,5 или 108.", vm.SectionsError);

        // The scope becomes the second corridor's handle, so the same stations count as new marks
        // for that corridor.
        vm.SectionScope = items[1].Id.Handle.ToString();
        vm.NewSections = "108; 245.5 245,5";
        // The error clears as soon as the box holds only readable text, before anything is added.
        Assert.Null(vm.SectionsError);
        vm.AddSectionsCommand.Execute(null);
        Assert.Equal("", vm.NewSections);

        // "245.5" and "245,5" are the same station, so only one of them is added. Marks come out
        // ordered by station, with the unscoped one first.
        Assert.Equal(new (double, string)[] { (108, null), (108, "К2"), (245.5, null), (245.5, "К2") },
            vm.Sections.Select(s => (s.Mark.Station, s.Mark.CorridorName)));
        Assert.All(vm.Sections.Where(s => s.Mark.CorridorName != null),
            s => Assert.Equal(items[1].Id.Handle.ToString(), s.Mark.Corridor));
    }

    [Fact]
    public void ToOptions_AllCorridorsLeavesListEmpty_SelectedListsCheckedIds()
    {
        var items = Corridors(false, true, true);
        var vm = new ExtractViewModel(items) { Step = "12,5", Shapes = true, Links = false, AllCorridors = true };

        // With AllCorridors set the list stays empty even though two items are checked, and "12,5"
        // reads as 12.5.
        var all = vm.ToOptions();
        Assert.Empty(all.Corridors);
        Assert.Equal(12.5, all.Step);
        Assert.False(all.Links);

        vm.SelectedCorridors = true;
        // In selected mode the ids of the checked items are passed in list order.
        Assert.Equal(new[] { items[1].Id, items[2].Id }, vm.ToOptions().Corridors);
    }
}
