/*
 * Runs the price rule interpreter on single lines, on batches and on live app rules. Rules are
 * given as (id, name, formula, priority) tuples, and sale lines are built on a fixed date. The
 * cases cover condition matching, list membership, document-level stops, chained THEN actions,
 * malformed formulas, and the tag that marks a rule as live for one app.
 */
using MobileDeviceManager.Models;
using MobileDeviceManager.Services;

namespace MobileDeviceManager.Tests;

public class PriceRuleInterpreterTests
{
    /// <summary>
    /// Each rule is named R plus its id and gets priority 1 unless another is given.
    /// </summary>
    private static (int, string, string, int) Rule(int id, string formula, int priority = 1) => (id, "R" + id, formula, priority);

    /// <summary>
    /// Lines use operation type 2, the sale, with good 5 and one unit as defaults.
    /// </summary>
    private static PriceRulePreviewRequest Sale(double price, int goodId = 5, double qtty = 1) =>
        new() { OperationType = 2, GoodId = goodId, Price = price, Qtty = qtty, Date = new DateTime(2026, 3, 4, 12, 0, 0) };

    [Fact]
    public void RunSingle_AppliesMatchingRule_AndSkipsRulesThatDoNotApply()
    {
        var rules = new[]
        {
            Rule(1, "IF operation=2 AND good=5 THEN Price = Price * 0.9"),
            Rule(2, "IF operation=1 THEN Discount = 50"),      // delivery only
            Rule(3, "IF good=5 THEN Discount = 30"),           // a sale rule must name the operation
        };

        // Rule 1 sets the price to 10 * 0.9 = 9. Rule 2 needs operation 1, and rule 3 names no
        // operation, so neither one sets the discount.
        var result = PriceRuleInterpreter.RunSingle(rules, Sale(10), 0, 0);

        Assert.Equal(9, result.FinalPrice, 6);
        Assert.Equal(0, result.FinalDiscount);
        Assert.Equal(new[] { 1 }, result.AppliedRules.Select(r => r.Id));

        var listed = PriceRuleInterpreter.RunSingle(new[]
        {
            Rule(4, "IF operation=1,2 AND good=4,5 THEN Discount = 10"),   // "=" with a list is membership
            Rule(5, "IF operation=2 AND good=4,5 THEN Message Промо"),     // also for the whole document
        }, Sale(10), 0, 0);

        Assert.Equal(10, listed.FinalDiscount);
        Assert.Equal(new[] { "Промо" }, listed.Messages);
    }

    [Fact]
    public void RunBatch_DocumentRule_StopsLaterRules_AndNotesLines()
    {
        var rules = new[]
        {
            Rule(1, "IF operation=2 THEN Note Промо", 1),
            Rule(2, "IF operation=2 AND documentsum>100 THEN Stop Лимит на документа", 2),
            Rule(3, "IF operation=2 THEN Discount = 10", 3),
        };

        // The lines sum to 60 + 50 = 110, over 100, so rule 2 fires. Rule 1 at priority 1 has
        // already noted both lines, and rule 3 at priority 3 never runs.
        var batch = PriceRuleInterpreter.RunBatch(rules, new[] { Sale(60), Sale(50, goodId: 6) }, 0, 0);

        Assert.Equal("Лимит на документа", batch.StopMessage);
        Assert.All(batch.Results, r => Assert.Equal("Промо", r.FinalNote));
        Assert.All(batch.Results, r => Assert.Equal(0, r.FinalDiscount));
    }

    [Fact]
    public void ThenActionsJoinedByAnd_EachRunsWithoutTheAnd()
    {
        var rules = new[]
        {
            Rule(1, "IF operation=2 THEN Price=Price*0.5 AND Discount=5", 1),
            Rule(2, "IF operation=2 THEN Note Промо AND Message Благодарим", 2),
            Rule(3, "IF operation=2 THEN Note Промо AND Qtty = 3", 3),      // spaced assignment
        };

        // The price becomes 10 * 0.5 = 5, and each action after AND runs as a statement of its
        // own.
        var result = PriceRuleInterpreter.RunSingle(rules, Sale(10), 0, 0);

        Assert.Equal(5, result.FinalPrice, 6);
        Assert.Equal(5, result.FinalDiscount);
        Assert.Equal("Промо", result.FinalNote);
        Assert.Equal(new[] { "Благодарим" }, result.Messages);
        Assert.Equal(3, result.FinalQtty);
    }

    [Fact]
    public void MalformedFormula_IsSkipped_WithoutHanging()
    {
        var rules = new[]
        {
            Rule(1, "IF operation=2 AND time>=10:30 THEN Discount = 20", 1),
            Rule(2, "IF operation=2 THEN Price = Price & 2", 2),
            Rule(3, "operation=2 Price = 1", 3),                 // no THEN
        };

        // The run goes on a task with a deadline, so a hang fails the test instead of blocking the
        // whole run. Each bad rule is skipped, and the line keeps price 10 and no discount.
        var run = Task.Run(() => PriceRuleInterpreter.RunSingle(rules, Sale(10), 0, 0));

        Assert.True(run.Wait(TimeSpan.FromSeconds(10)), "the interpreter hung on a malformed formula");
        Assert.Equal(10, run.Result.FinalPrice);
        Assert.Equal(0, run.Result.FinalDiscount);
    }

    [Fact]
    public void RunLiveForApp_UsesOnlyTheAppsLiveRules()
    {
        var rules = new[]
        {
            Rule(1, "#FastSale# operation=2 THEN Discount = 5"),
            Rule(2, "#FastPOS# operation=2 THEN Discount = 40"),
            Rule(3, "IF operation=2 THEN Discount = 70"),        // classic rule: not live
            Rule(4, "#FastSale# operation=2 THEN Message IF в брой THEN с бон"),
        };

        // A live rule opens with its app name between # signs and needs no IF. Only that app's
        // live rules apply, and classic IF rules are ignored here, so the other app gets no
        // discount and no applied rules.
        var forSale = PriceRuleInterpreter.RunLiveForApp("FastSale", rules, new[] { Sale(10) }, 0, 0);
        var forGett = PriceRuleInterpreter.RunLiveForApp("FastGett", rules, new[] { Sale(10) }, 0, 0);

        Assert.Equal(5, forSale.Results[0].FinalDiscount);
        // The message text is kept word for word, so IF and THEN inside it are not parsed as
        // another rule.
        Assert.Equal(new[] { "IF в брой THEN с бон" }, forSale.Messages);
        Assert.Equal(0, forGett.Results[0].FinalDiscount);
        Assert.Empty(forGett.Results[0].AppliedRules);
    }
}
