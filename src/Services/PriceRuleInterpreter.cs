/*
 * Evaluates IF … THEN price rules over the lines of one document and returns the resulting prices,
 * discounts, quantities and notes, plus batch-wide messages, a stop message and goods to add.
 * RunBatch copies each request into a mutable LineState and runs the rules in ascending priority,
 * so each rule sees the changes made by earlier ones. Each rule's THEN text is cut into actions.
 * When the first action is a document command, the IF is tested once against a document context;
 * otherwise it is tested per line and the actions are applied to the matching lines. Conditions
 * are checked against a case-insensitive string dictionary that BuildContext builds from the first
 * request's header fields, the document aggregates and, in line mode, the current line. Numeric
 * parts go through a small recursive-descent expression parser.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using MobileDeviceManager.Models;

namespace MobileDeviceManager.Services;

/// <summary>
/// Интерпретатор правил цен: несколько строк за один вызов, без жёсткой привязки к одной группе в IF.
/// Поддерживает THEN: несколько действий через AND (например Note + Message + Stop), AddGlobalGood,
/// ChangeCheapestItemsDiscountFromGroup / ChangeCheapestItemsPriceFromGroup (см. <see cref="SplitCheapestArgs"/>),
/// ContainsGGroup, GGroupQtty, AdditionalGoodValue (7 полей юнита), операции 1/2/19 и др.
/// </summary>
internal static class PriceRuleInterpreter
{
    /// <summary>
    /// Selects which field ApplyCheapest overwrites on the chosen lines: Discount, clamped to
    /// 0–100, or Price.
    /// </summary>
    private enum CheapestMode { Discount, Price }

    /// <summary>ExpType: 1 — поступление, 2 — продажа, 19 — заказ (как в редакторе правил).</summary>
    private const int OperTypeDelivery = 1;
    private const int OperTypeSale = 2;
    private const int OperTypeOrder = 19;

    /// <summary>Старт действия THEN без регистра.</summary>
    private static readonly Regex ThenActionStartRegex = new(
        @"(?i)(?=\b(?:(?:Message|Note|Stop|Exit|AddGlobalGood|ChangeCheapestItemsDiscountFromGroup|ChangeCheapestItemsPriceFromGroup)\b|Price\s*=|Discount\s*=|Qtty\s*=))",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// LeadingAndRegex and TrailingAndRegex strip the AND that joins two THEN actions, which
    /// SplitThenActions leaves at the edge of a segment after cutting at each command start; the
    /// inline (?i) makes AND match in any case.
    /// </summary>
    private static readonly Regex LeadingAndRegex = new(@"^(?i)AND\s+", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex TrailingAndRegex = new(@"(?i)\s+AND$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Применяет правила {numCode, name, formula, priority} в порядке priority.
    /// Правила принимаются активными (фильтр — в контроллере). Уже сматченные правила идут в <see cref="PriceRuleBatchPreviewResponse.AppliedRules"/>.
    /// </summary>
    public static PriceRuleBatchPreviewResponse RunBatch(
        IReadOnlyList<(int numCode, string name, string formula, int priority)> rules,
        IReadOnlyList<PriceRulePreviewRequest> requests,
        double unpaidDocumentsSum,
        double partnerTurnoverSum)
    {
        // states[i] always corresponds to requests[i]. Rules change only the states, while the
        // requests keep the initial values for the response and supply per-line data such as
        // GoodPriceIn and LotEndDate to BuildContext. The incoming discount is clamped to 0–100,
        // and a null note becomes an empty string.
        var n = requests.Count;
        var states = new LineState[n];
        for (var i = 0; i < n; i++)
        {
            var r = requests[i];
            states[i] = new LineState
            {
                Price = r.Price,
                Discount = Math.Clamp(r.Discount, 0, 100),
                Qtty = r.Qtty,
                GoodId = r.GoodId,
                GroupCode = r.GoodsGroupCode?.Trim(),
                B1 = r.GoodBarcode1,
                B2 = r.GoodBarcode2,
                B3 = r.GoodBarcode3,
                C1 = r.GoodCatalog1,
                C2 = r.GoodCatalog2,
                C3 = r.GoodCatalog3,
                Name = r.GoodName,
                Note = (r.Note ?? string.Empty).Trim()
            };
        }

        // Document-wide results gathered across all rules; stopMessage stays null unless a Stop
        // action runs.
        var messages = new List<string>();
        string? stopMessage = null;
        var appliedRulesList = new List<PriceRuleMatch>();
        var addedGoods = new List<PriceRuleAddedGood>();
        // addedRuleIds limits each rule to one added good per batch. matchedAddGlobalGoodRuleIds
        // records every rule that reached an AddGlobalGood action, even when its arguments then
        // fail to parse.
        var addedRuleIds = new HashSet<int>();
        var matchedAddGlobalGoodRuleIds = new HashSet<int>();

        // Lower priority values run first. OrderBy is a stable sort, so rules with equal priority
        // keep their input order, and each later rule works on states already changed by earlier
        // ones.
        foreach (var rule in rules.OrderBy(r => r.priority).ToList())
        {
            // Blank formulas and formulas that LivePriceRuleMarkers.IsLiveFormula recognises are
            // not evaluated on this path.
            if (string.IsNullOrWhiteSpace(rule.formula) || LivePriceRuleMarkers.IsLiveFormula(rule.formula))
                continue;

            var thenClause = ExtractThenClause(rule.formula);
            if (thenClause == null)
                continue;

            // The operation type is read from the first request only. For delivery, sale and order
            // (1, 2, 19), a rule must mention operation, opertype or a lot end date in its IF to
            // be considered. For example, with operation 2 the rule IF Good=5 THEN Discount=10 is
            // skipped, while with operation 0 it is evaluated.
            if (requests.Count > 0
                && ShouldSkipRuleWithoutOperationInIf(requests[0].OperationType)
                && !IfClauseReferencesOperation(rule.formula))
            {
                continue;
            }

            // A rule whose operation= list leaves out the current type, or whose NOT operation=
            // list includes it, is skipped before any condition is evaluated.
            if (requests.Count > 0 && !RuleIfCompatibleWithOperation(rule.formula, requests[0].OperationType))
                continue;

            var thenActions = SplitThenActions(thenClause);
            if (thenActions.Count == 0)
                continue;

            // The first action alone decides the mode of the whole rule. agg0 is computed once per
            // rule, so aggregate keys such as DocTotal or GGroupQtty reflect earlier rules but not
            // the changes this rule makes to lines while it runs.
            var firstThen = thenActions[0];
            var agg0 = ComputeDocumentAggregates(states);

            if (IsDocumentLevelThenAction(firstThen))
            {
                // A lineIndex of -1 marks the context as document-wide. It carries the
                // _document_eval flag and no per-line keys such as good, price or qtty, so
                // conditions on those keys find no value unless EvaluateOneCondition has a
                // document rule for them.
                var ctxDoc = BuildContext(states, requests, unpaidDocumentsSum, partnerTurnoverSum, -1, agg0);
                var matched = EvaluateIfBody(rule.formula, ctxDoc, states, requests);
                var globalGoodLineIdx = -1;

                // When the rule adds a good, a single line can also satisfy the IF. The first line
                // whose line context passes makes the rule match even if the document test failed,
                // and that line's index is kept so the AddGlobalGood arguments are evaluated in
                // its context.
                if (thenActions.Any(a => a.TrimStart().StartsWith("AddGlobalGood", StringComparison.OrdinalIgnoreCase)))
                {
                    for (var gi = 0; gi < n; gi++)
                    {
                        var ctxG = BuildContext(states, requests, unpaidDocumentsSum, partnerTurnoverSum, gi, agg0);
                        if (!EvaluateIfBody(rule.formula, ctxG, states, requests))
                            continue;
                        matched = true;
                        globalGoodLineIdx = gi;
                        break;
                    }
                }

                if (!matched)
                    continue;

                // Set by Stop or Exit to end both this rule's actions and the processing of every
                // remaining rule.
                var breakRules = false;
                foreach (var action in thenActions)
                {
                    var tr = action.TrimStart();
                    if (tr.Length == 0)
                        continue;

                    // Stop keeps its text only as the batch StopMessage, while Exit adds its text
                    // to the messages. Both break out of the action loop here and out of the rule
                    // loop below.
                    if (tr.StartsWith("Stop", StringComparison.OrdinalIgnoreCase))
                    {
                        stopMessage = ExtractCommandMessage(tr, "Stop");
                        AddAppliedRule(appliedRulesList, rule, "stop", 0);
                        breakRules = true;
                        break;
                    }

                    if (tr.StartsWith("Exit", StringComparison.OrdinalIgnoreCase))
                    {
                        messages.Add(ExtractCommandMessage(tr, "Exit"));
                        AddAppliedRule(appliedRulesList, rule, "exit", 0);
                        breakRules = true;
                        break;
                    }

                    if (tr.StartsWith("Message", StringComparison.OrdinalIgnoreCase))
                    {
                        messages.Add(ExtractCommandMessage(tr, "Message"));
                        AddAppliedRule(appliedRulesList, rule, "message", 0);
                        continue;
                    }

                    // The helper's success flag is not checked, so the rule is recorded with a
                    // discount effect even when its arguments do not parse.
                    if (tr.StartsWith("ChangeCheapestItemsDiscountFromGroup", StringComparison.OrdinalIgnoreCase))
                    {
                        TryApplyCheapestDiscountFromGroup(tr, states, ctxDoc);
                        AddAppliedRule(appliedRulesList, rule, "discount", 0);
                        continue;
                    }

                    if (tr.StartsWith("ChangeCheapestItemsPriceFromGroup", StringComparison.OrdinalIgnoreCase))
                    {
                        TryApplyCheapestPriceFromGroup(tr, states, ctxDoc);
                        AddAppliedRule(appliedRulesList, rule, "price", 0);
                        continue;
                    }

                    if (tr.StartsWith("AddGlobalGood", StringComparison.OrdinalIgnoreCase))
                    {
                        matchedAddGlobalGoodRuleIds.Add(rule.numCode);
                        // Without a matching line, the document context is used, and line keys are
                        // absent from it.
                        var ctxG2 = globalGoodLineIdx >= 0
                            ? BuildContext(states, requests, unpaidDocumentsSum, partnerTurnoverSum, globalGoodLineIdx, agg0)
                            : ctxDoc;
                        if (TryParseAddGlobalGood(tr, ctxG2, out var gid, out var gQtty, out var pOut))
                        {
                            // HashSet.Add returns false for a rule id already seen, so a second
                            // AddGlobalGood in the same rule adds nothing. A negative quantity or
                            // price is raised to 0.
                            if (addedRuleIds.Add(rule.numCode))
                            {
                                addedGoods.Add(new PriceRuleAddedGood
                                {
                                    GoodId = gid,
                                    Qtty = Math.Max(0, gQtty),
                                    PriceOut = Math.Max(0, pOut)
                                });
                                AddAppliedRule(appliedRulesList, rule, "addgood", gid);
                            }
                        }

                        continue;
                    }

                    // Any other action in a document-level rule, such as Note or Price=, is
                    // applied line by line. The IF is re-evaluated in each line's context and only
                    // the passing lines are changed; AddAppliedRule ignores repeats of the same
                    // rule id.
                    for (var ri = 0; ri < n; ri++)
                    {
                        if (stopMessage != null)
                            break;
                        var ctxRow = BuildContext(states, requests, unpaidDocumentsSum, partnerTurnoverSum, ri, agg0);
                        if (!EvaluateIfBody(rule.formula, ctxRow, states, requests))
                            continue;
                        ApplyLineThenClause(tr, states[ri], ctxRow, rule, messages);
                        AddAppliedRule(appliedRulesList, rule, "line", 0);
                    }
                }

                if (breakRules)
                    break;

                continue;
            }

            // Line-level rule: every line whose own context satisfies the IF receives all actions
            // in order, each action seeing the line values left by the previous one.
            // ApplyLineThenClause acts only on Price, Discount, Qtty, Message and Note, so a later
            // Stop, Exit or AddGlobalGood in such a rule has no effect.
            for (var i = 0; i < n; i++)
            {
                if (stopMessage != null)
                    break;
                var ctx = BuildContext(states, requests, unpaidDocumentsSum, partnerTurnoverSum, i, agg0);
                if (!EvaluateIfBody(rule.formula, ctx, states, requests))
                    continue;
                foreach (var action in thenActions)
                {
                    var tr = action.TrimStart();
                    if (tr.Length == 0)
                        continue;
                    ApplyLineThenClause(tr, states[i], ctx, rule, messages);
                }
                AddAppliedRule(appliedRulesList, rule, "line", 0);
            }
        }

        // Builds one response per request, in input order. FinalQtty is null unless a rule moved
        // the quantity by more than 1e-9, and FinalNote is null when blank. The per-line
        // StopMessage and Messages stay empty because those belong to the batch. Every line gets
        // its own copy of the same applied-rule list, sorted by priority.
        var results = new List<PriceRulePreviewResponse>(n);
        for (var i = 0; i < n; i++)
        {
            var q = requests[i];
            var st = states[i];
            results.Add(new PriceRulePreviewResponse
            {
                InitialPrice = q.Price,
                InitialDiscount = q.Discount,
                FinalPrice = st.Price,
                FinalDiscount = Math.Clamp(st.Discount, 0, 100),
                FinalQtty = Math.Abs(st.Qtty - q.Qtty) > 1e-9 ? st.Qtty : null,
                FinalNote = string.IsNullOrWhiteSpace(st.Note) ? null : st.Note.Trim(),
                StopMessage = null,
                Messages = new List<string>(),
                AppliedRules = appliedRulesList.OrderBy(x => x.Priority)
                    .Select(x => new PriceRuleMatch
                    {
                        Id = x.Id,
                        Name = x.Name,
                        Priority = x.Priority,
                        Effect = x.Effect,
                        Value = x.Value
                    })
                    .ToList()
            });
        }

        return new PriceRuleBatchPreviewResponse
        {
            Results = results,
            StopMessage = stopMessage,
            Messages = messages,
            AddedGoods = addedGoods,
            MatchedAddGlobalGoodRules = matchedAddGlobalGoodRuleIds.OrderBy(x => x).ToList()
        };
    }

    /// <summary>
    /// Keeps one entry per rule id, so the first effect recorded for a rule wins. A rule whose
    /// actions are Message then Discount=10 is listed with the effect message.
    /// </summary>
    private static void AddAppliedRule(List<PriceRuleMatch> list, (int numCode, string name, string formula, int priority) rule, string effect, double value)
    {
        if (list.Any(x => x.Id == rule.numCode))
            return;
        list.Add(new PriceRuleMatch
        {
            Id = rule.numCode,
            Name = rule.name,
            Priority = rule.priority,
            Effect = effect,
            Value = value
        });
    }

    /// <summary>Одна строка: пакетный расчёт по единственному запросу, сообщения документа переносятся в ответ строки.</summary>
    public static PriceRulePreviewResponse RunSingle(
        IReadOnlyList<(int numCode, string name, string formula, int priority)> rules,
        PriceRulePreviewRequest request,
        double unpaidDocumentsSum,
        double partnerTurnoverSum)
    {
        // Runs the batch path with a one-element list, then copies the document-level StopMessage
        // and Messages into the line response, where RunBatch leaves them empty.
        var batch = RunBatch(rules, new[] { request }, unpaidDocumentsSum, partnerTurnoverSum);
        var one = batch.Results.Count > 0
            ? batch.Results[0]
            : new PriceRulePreviewResponse
            {
                InitialPrice = request.Price,
                InitialDiscount = request.Discount,
                FinalPrice = request.Price,
                FinalDiscount = request.Discount
            };
        one.StopMessage = batch.StopMessage;
        one.Messages = batch.Messages;
        return one;
    }

    /// <summary>
    /// Только правила канала «live» для приложения <paramref name="appKey"/>.
    /// Без подходящих правил или строк цены и скидки возвращаются без изменений.
    /// </summary>
    public static PriceRuleBatchPreviewResponse RunLiveForApp(
        string appKey,
        IReadOnlyList<(int numCode, string name, string formula, int priority)> rules,
        IReadOnlyList<PriceRulePreviewRequest> requests,
        double unpaidDocumentsSum,
        double partnerTurnoverSum)
    {
        // Only the rules that the marker helper keeps for appKey are run. With none, or with no
        // lines, each line is returned with its initial price and discount as the final values.
        var filtered = LivePriceRuleMarkers.FilterAndNormalizeForApp(rules, appKey);
        if (filtered.Count == 0 || requests.Count == 0)
        {
            return new PriceRuleBatchPreviewResponse
            {
                Results = requests.Select(r => new PriceRulePreviewResponse
                {
                    InitialPrice = r.Price,
                    InitialDiscount = r.Discount,
                    FinalPrice = r.Price,
                    FinalDiscount = r.Discount,
                    Messages = new List<string>(),
                    AppliedRules = new List<PriceRuleMatch>()
                }).ToList(),
                Messages = new List<string>()
            };
        }

        return RunBatch(filtered, requests, unpaidDocumentsSum, partnerTurnoverSum);
    }

    private static string? ExtractThenClause(string formula)
    {
        var t = NormalizeWs(formula);
        // The first " THEN " is used, so the word THEN may appear inside the action text. The
        // match needs surrounding spaces, which NormalizeWs makes single.
        var thenIdx = t.IndexOf(" THEN ", StringComparison.OrdinalIgnoreCase);
        // A formula without the separator yields null. This includes IF Good=1 THEN with nothing
        // after THEN, because NormalizeWs trims the trailing space the search needs.
        if (thenIdx < 0)
            return null;
        return t[(thenIdx + " THEN ".Length)..].Trim();
    }

    /// <summary>
    /// Разбивает выражение THEN по наборам действий (не по AND булева выражения).
    /// Одна строка вида Stop … Message … может дать несколько действий — иначе Message попадает в Stop и ломается.
    /// </summary>
    private static List<string> SplitThenActions(string then)
    {
        var t = NormalizeWs(then).Trim();
        if (t.Length == 0)
            return new List<string>();
        // A clause naming fewer than two different command kinds stays a single action, so Message
        // A AND Message B is one action whose message text is "A AND Message B". With two kinds,
        // as in Note Sale AND Discount = 10, the clause is cut at each command start.
        if (!MayHaveMultipleThenActions(t))
            return new List<string> { t };

        // Segments are cut at each command start, and each segment runs until the next start. The
        // AND joining actions (left at a segment's end, or at its start) is then stripped, so
        // "Note X AND Message Y" gives ["Note X", "Message Y"].
        var starts = ThenActionStartRegex.Matches(t).Cast<Match>().Select(m => m.Index).ToList();
        if (starts.Count == 0)
            return new List<string> { t };
        // Text before the first command start is kept as its own leading segment rather than
        // dropped.
        if (starts[0] != 0)
            starts.Insert(0, 0);

        var parts = new List<string>();
        for (var i = 0; i < starts.Count; i++)
        {
            var start = starts[i];
            var end = i + 1 < starts.Count ? starts[i + 1] : t.Length;
            var segment = t[start..end].Trim();
            segment = TrailingAndRegex.Replace(LeadingAndRegex.Replace(segment, ""), "").Trim();
            if (segment.Length > 0)
                parts.Add(segment);
        }

        return parts;
    }

    /// <summary>
    /// Counts distinct command kinds by plain case-insensitive substring search. A command word
    /// inside message text also counts, and both cheapest-items commands count as one kind. Price,
    /// Discount and Qtty are recognised only with "=" directly after them or after one space, which
    /// NormalizeWs makes the only possible gap.
    /// </summary>
    private static bool MayHaveMultipleThenActions(string then)
    {
        var hits = 0;
        if (ContainsThenCommand(then, "Message"))
            hits++;
        if (ContainsThenCommand(then, "Note"))
            hits++;
        if (ContainsThenCommand(then, "Stop"))
            hits++;
        if (ContainsThenCommand(then, "Exit"))
            hits++;
        if (ContainsThenCommand(then, "AddGlobalGood"))
            hits++;
        if (ContainsThenCommand(then, "ChangeCheapestItems"))
            hits++;
        if (then.Contains("Price=", StringComparison.OrdinalIgnoreCase)
            || then.Contains("Price =", StringComparison.OrdinalIgnoreCase))
        {
            hits++;
        }

        if (then.Contains("Discount=", StringComparison.OrdinalIgnoreCase)
            || then.Contains("Discount =", StringComparison.OrdinalIgnoreCase))
        {
            hits++;
        }

        if (then.Contains("Qtty=", StringComparison.OrdinalIgnoreCase)
            || then.Contains("Qtty =", StringComparison.OrdinalIgnoreCase))
        {
            hits++;
        }

        return hits >= 2;
    }

    private static bool ContainsThenCommand(string then, string cmd)
    {
        return then.IndexOf(cmd, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Commands that act on the document as a whole. Note, Price=, Discount= and Qtty= are not
    /// among them, so a rule starting with one of those is evaluated per line.
    /// </summary>
    private static bool IsDocumentLevelThenAction(string action)
    {
        var a = action.TrimStart();
        return a.StartsWith("Stop", StringComparison.OrdinalIgnoreCase)
               || a.StartsWith("Exit", StringComparison.OrdinalIgnoreCase)
               || a.StartsWith("Message", StringComparison.OrdinalIgnoreCase)
               || a.StartsWith("AddGlobalGood", StringComparison.OrdinalIgnoreCase)
               || a.StartsWith("ChangeCheapestItemsDiscountFromGroup", StringComparison.OrdinalIgnoreCase)
               || a.StartsWith("ChangeCheapestItemsPriceFromGroup", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Есть ли в секции IF условия на тип операции или дату окончания лота.
    /// </summary>
    private static bool IfClauseReferencesOperation(string formula)
    {
        // Parses the IF part the same way as EvaluateIfBody: the text before the first " THEN ",
        // starting with IF, with outer parentheses removed once, split on AND. Leading NOTs are
        // stripped, so a negated operation condition also counts as a reference.
        var t = NormalizeWs(formula);
        var thenIdx = t.IndexOf(" THEN ", StringComparison.OrdinalIgnoreCase);
        if (thenIdx < 0)
            return false;
        var ifPart = t[..thenIdx].Trim();
        if (ifPart.Length < 3 || !ifPart.StartsWith("IF", StringComparison.OrdinalIgnoreCase))
            return false;
        var body = ifPart[2..].Trim();
        // Only the first and last characters are checked, so "(A) AND (B)" becomes "A) AND (B".
        // The per-part Trim of parentheses below then restores A and B.
        if (body.StartsWith('(') && body.EndsWith(')'))
            body = body[1..^1].Trim();
        foreach (var rawPart in Regex.Split(body, @"\s+AND\s+", RegexOptions.IgnoreCase)
                     .Select(p => p.Trim().Trim('(', ')'))
                     .Where(p => p.Length > 0))
        {
            var cond = rawPart;
            while (cond.StartsWith("NOT ", StringComparison.OrdinalIgnoreCase))
                cond = cond[4..].Trim().Trim('(', ')');
            // Matches condition names at the start only, so operation=2, OperType>0 and
            // LotEndDate<Today all count, while Good=1 does not.
            if (Regex.IsMatch(cond, @"^(?i)(operation|opertype|lotenddate|lot_end_date)\b"))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Для поступления (1), продажи (2) и заказа (19) без условия на тип операции в IF — правило не участвует
    /// (закупка, заказ, розница и т.д.). Остальные типы (0, 3, …) — правило может сработать без ссылки на operation в IF.
    /// </summary>
    private static bool ShouldSkipRuleWithoutOperationInIf(int operationType)
    {
        return operationType is OperTypeDelivery or OperTypeSale or OperTypeOrder;
    }

    /// <summary>
    /// Условия operation= вида «0,1,3» или одно число — попадание в текущий expType.
    /// </summary>
    private static bool RuleIfCompatibleWithOperation(string formula, int operationType)
    {
        // A formula without THEN or without a leading IF is not rejected here; EvaluateIfBody
        // decides those later. Only operation/opertype conditions written with "=" are checked,
        // and every one of them must agree with the current type.
        var f = NormalizeWs(formula);
        var thenIdx = f.IndexOf(" THEN ", StringComparison.OrdinalIgnoreCase);
        if (thenIdx < 0)
            return true;

        var ifPart = f[..thenIdx].Trim();
        if (ifPart.Length < 3 || !ifPart.StartsWith("IF", StringComparison.OrdinalIgnoreCase))
            return true;

        var body = ifPart[2..].Trim();
        if (body.StartsWith('(') && body.EndsWith(')'))
            body = body[1..^1].Trim();

        foreach (var rawPart in Regex.Split(body, @"\s+AND\s+", RegexOptions.IgnoreCase)
                     .Select(p => p.Trim().Trim('(', ')'))
                     .Where(p => p.Length > 0))
        {
            // Each NOT flips neg, so NOT NOT operation=2 behaves like operation=2. With neg set, a
            // list that contains the type rejects the rule: NOT operation=1,2 rejects a sale (2)
            // and lets an order (19) pass.
            var neg = false;
            var cond = rawPart;
            while (cond.StartsWith("NOT ", StringComparison.OrdinalIgnoreCase))
            {
                neg = !neg;
                cond = cond[4..].Trim().Trim('(', ')');
            }

            var m = Regex.Match(cond, @"^(?i)(operation|opertype)\s*=\s*(.+)$");
            if (!m.Success)
                continue;

            // Single quotes around the list are removed, so operation='1,19' is read like
            // operation=1,19.
            var rhs = m.Groups[2].Value.Trim().Trim('\'');
            var ops = OperationRhsAllows(rhs, operationType);
            if (neg)
            {
                if (!ops)
                    continue;
                return false;
            }

            if (!ops)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Each comma-separated token allows the type either by exact text or by numeric equality
    /// within 1e-6, so "19" and "19.0" both allow 19. An empty list allows nothing.
    /// </summary>
    private static bool OperationRhsAllows(string rhs, int operationType)
    {
        if (string.IsNullOrWhiteSpace(rhs))
            return false;
        var opStr = operationType.ToString(CultureInfo.InvariantCulture);
        foreach (var token in rhs.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            if (string.Equals(token, opStr, StringComparison.OrdinalIgnoreCase))
                return true;
            if (double.TryParse(token.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
                && Math.Abs(v - operationType) < 1e-6)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>IF для вычисления THEN: все условия AND обязаны выполняться (в т.ч. Good, P.Group, Date).</summary>
    private static bool EvaluateIfBody(
        string formula,
        Dictionary<string, string> ctx,
        LineState[] states,
        IReadOnlyList<PriceRulePreviewRequest> requests)
    {
        // Only AND is understood. The IF body is cut on " AND ", every part must pass
        // EvaluateOneCondition, and evaluation stops at the first failure. If nothing remains
        // after splitting, as with IF (), the loop checks nothing and the rule matches.
        var f = NormalizeWs(formula);
        var thenIdx = f.IndexOf(" THEN ", StringComparison.OrdinalIgnoreCase);
        if (thenIdx < 0)
            return false;
        var ifPart = f[..thenIdx].Trim();
        if (ifPart.Length < 3 || !ifPart.StartsWith("IF", StringComparison.OrdinalIgnoreCase))
            return false;
        var body = ifPart[2..].Trim();
        if (body.StartsWith('(') && body.EndsWith(')'))
            body = body[1..^1].Trim();

        var parts = Regex.Split(body, @"\s+AND\s+", RegexOptions.IgnoreCase)
            .Select(p => p.Trim().Trim('(', ')'))
            .Where(p => p.Length > 0)
            .ToList();
        foreach (var cond in parts)
        {
            if (!EvaluateOneCondition(cond, ctx, states, requests))
                return false;
        }

        return true;
    }

    private static void ApplyLineThenClause(
        string thenTrim,
        LineState s,
        Dictionary<string, string> ctx,
        (int numCode, string name, string formula, int priority) rule,
        List<string> messages)
    {
        // Handles Price, Discount or Qtty = expression. The expression sees the line's current
        // values as price, discount and qtty, so Price = price * 0.9 turns 200 into 180. If
        // evaluation fails, the line is left unchanged; price and quantity are floored at 0, and
        // discount is clamped to 0–100.
        var pd = Regex.Match(thenTrim, @"^(Price|Discount|Qtty)\s*=\s*(.+)$", RegexOptions.IgnoreCase);
        if (pd.Success)
        {
            var field = pd.Groups[1].Value.ToLowerInvariant();
            var exprRaw = pd.Groups[2].Value.Trim();
            if (!TryEvalExpression(exprRaw, s.Price, s.Discount, s.Qtty, ctx, out var v))
                return;
            if (field == "price")
                s.Price = Math.Max(0, v);
            else if (field == "discount")
                s.Discount = Math.Clamp(v, 0, 100);
            else if (field == "qtty")
                s.Qtty = Math.Max(0, v);
            return;
        }

        var pdNum = Regex.Match(thenTrim, @"^(Price|Discount)\s*=\s*([-+]?[0-9]+([.,][0-9]+)?)\s*$", RegexOptions.IgnoreCase);
        if (pdNum.Success)
        {
            var field = pdNum.Groups[1].Value.ToLowerInvariant();
            var val = double.Parse(pdNum.Groups[2].Value.Replace(',', '.'), CultureInfo.InvariantCulture);
            if (field == "price")
                s.Price = Math.Max(0, val);
            else
                s.Discount = Math.Clamp(val, 0, 100);
            return;
        }

        // Message text goes to the batch-wide list, once for each line the action runs on; Note
        // appends to the line's own note through MergeLineNote.
        if (thenTrim.StartsWith("Message", StringComparison.OrdinalIgnoreCase))
        {
            messages.Add(ExtractCommandMessage(thenTrim, "Message"));
            return;
        }

        if (thenTrim.StartsWith("Note", StringComparison.OrdinalIgnoreCase))
        {
            var noteAdd = ExtractCommandMessage(thenTrim, "Note");
            s.Note = MergeLineNote(s.Note, noteAdd);
        }
    }

    /// <summary>
    /// Appends with " · " unless the existing note already contains the addition as a
    /// case-insensitive substring. "Promo A" plus "promo" stays "Promo A", while "A" plus "B" gives
    /// "A · B". An empty addition only trims the existing note.
    /// </summary>
    private static string MergeLineNote(string existing, string addition)
    {
        var add = (addition ?? string.Empty).Trim();
        if (add.Length == 0)
            return (existing ?? string.Empty).Trim();
        var prev = (existing ?? string.Empty).Trim();
        if (prev.Length == 0)
            return add;
        if (prev.IndexOf(add, StringComparison.OrdinalIgnoreCase) >= 0)
            return prev;
        return $"{prev} · {add}";
    }

    /// <summary>
    /// Returns the text after the command word, trimmed, with any quotes kept as written. With no
    /// text, as in a bare Stop, the command word itself is returned. If the command is not at the
    /// start, the whole input is returned unchanged.
    /// </summary>
    private static string ExtractCommandMessage(string thenTrim, string cmd)
    {
        var mt = Regex.Match(thenTrim, "^" + Regex.Escape(cmd) + "\\s*(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        if (!mt.Success)
            return thenTrim;
        var rest = mt.Groups[1].Value.Trim();
        return string.IsNullOrEmpty(rest) ? cmd : rest;
    }

    /// <summary>
    /// Задаёт скидку k самым дешёвым строкам группы по цене за единицу с учётом их текущей скидки.
    /// </summary>
    private static bool TryApplyCheapestDiscountFromGroup(string thenTrim, LineState[] states, Dictionary<string, string> ctx)
    {
        // Expects group, count and discount split on top-level commas; arguments after the third
        // are ignored. Example: ChangeCheapestItemsDiscountFromGroup 001, GGroupQtty 001 \ 3, 100
        // with 7 units in group 001 gives k = floor(7 / 3) = 2, so the two cheapest lines of that
        // group get 100%.
        var full = Regex.Replace(thenTrim, "^ChangeCheapestItemsDiscountFromGroup\\s+", "", RegexOptions.IgnoreCase).Trim();
        var args = SplitCheapestArgs(full);
        if (args.Count < 3)
            return false;
        var code = args[0].Trim();
        var kExpr = ReplaceGGroupQttyInExpr(args[1], ctx);
        var dExpr = args[2].Trim();
        // Both expressions are evaluated with price, discount and qtty set to 0 in the document
        // context, so only document keys such as documentsum or ggroupqtty_<group> carry values.
        if (!TryEvalExpression(kExpr, 0, 0, 0, ctx, out var kd))
            return false;
        // Negative counts become 0 and fractions are rounded down, so 2.7 gives 2; ApplyCheapest
        // does nothing for 0.
        var k = (int)Math.Floor(Math.Max(0, kd));
        if (!TryEvalExpression(dExpr, 0, 0, 0, ctx, out var d))
            return false;
        d = Math.Clamp(d, 0, 100);
        ApplyCheapest(states, code, k, CheapestMode.Discount, d);
        return true;
    }

    /// <summary>
    /// Uses the same argument layout and count rule as the discount variant; the price is only
    /// floored at 0, with no upper bound.
    /// </summary>
    private static bool TryApplyCheapestPriceFromGroup(string thenTrim, LineState[] states, Dictionary<string, string> ctx)
    {
        var full = Regex.Replace(thenTrim, "^ChangeCheapestItemsPriceFromGroup\\s+", "", RegexOptions.IgnoreCase).Trim();
        var args = SplitCheapestArgs(full);
        if (args.Count < 3)
            return false;
        var code = args[0].Trim();
        var kExpr = ReplaceGGroupQttyInExpr(args[1], ctx);
        var pExpr = args[2].Trim();
        if (!TryEvalExpression(kExpr, 0, 0, 0, ctx, out var kd))
            return false;
        var k = (int)Math.Floor(Math.Max(0, kd));
        if (!TryEvalExpression(pExpr, 0, 0, 0, ctx, out var p))
            return false;
        ApplyCheapest(states, code, k, CheapestMode.Price, Math.Max(0, p));
        return true;
    }

    /// <summary>
    /// Arguments are goodId; quantity; price, separated by semicolons, with empty parts dropped.
    /// The id must be a positive integer. Quantity and price are tried as expressions first and
    /// then as plain numbers, so a form the tokenizer cannot read, such as 1e3, is still accepted.
    /// </summary>
    private static bool TryParseAddGlobalGood(string thenTrim, Dictionary<string, string> ctx, out int goodId, out double qtty, out double priceOut)
    {
        goodId = 0;
        qtty = 0;
        priceOut = 0;
        var inner = Regex.Replace(thenTrim, "^AddGlobalGood\\s+", "", RegexOptions.IgnoreCase).Trim();
        var parts = inner.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length < 3)
            return false;
        if (!int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out goodId) || goodId <= 0)
            return false;
        if (!TryEvalExpression(parts[1], 0, 0, 0, ctx, out qtty)
            && !double.TryParse(parts[1].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out qtty))
        {
            return false;
        }

        if (!TryEvalExpression(parts[2], 0, 0, 0, ctx, out priceOut)
            && !double.TryParse(parts[2].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out priceOut))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Among lines whose group equals the rule group or starts with it, picks the k with the lowest
    /// net unit price and writes the value to them. For net prices 50, 30 and 80 with k = 2, the
    /// lines at 30 and 50 change; if k exceeds the count, every matching line changes. List.Sort is
    /// not stable, so lines with equal net price may be chosen in either order.
    /// </summary>
    private static void ApplyCheapest(LineState[] states, string ruleGroup, int k, CheapestMode mode, double value)
    {
        if (k <= 0)
            return;
        var normRule = NormalizeGroupKey(ruleGroup);
        if (normRule.Length == 0)
            return;

        var indices = new List<int>();
        for (var i = 0; i < states.Length; i++)
        {
            if (LineMatchesGroup(states[i].GroupCode, normRule))
                indices.Add(i);
        }

        indices.Sort((a, b) =>
        {
            var na = NetUnit(states[a]);
            var nb = NetUnit(states[b]);
            return na.CompareTo(nb);
        });

        for (var t = 0; t < Math.Min(k, indices.Count); t++)
        {
            var s = states[indices[t]];
            if (mode == CheapestMode.Discount)
                s.Discount = Math.Clamp(value, 0, 100);
            else
                s.Price = value;
        }
    }

    /// <summary>
    /// Unit price after the clamped discount: price 200 with discount 25 gives 150.
    /// </summary>
    private static double NetUnit(LineState s)
    {
        var d = Math.Clamp(s.Discount, 0, 100);
        return s.Price * (1 - d / 100);
    }

    /// <summary>
    /// Группа строки должна совпадать с группой правила или начинаться с неё (префикс).
    /// </summary>
    private static bool LineMatchesGroup(string? lineCode, string normalizedRuleGroup)
    {
        // Both sides are normalized, so rule group 001 matches lines in 001, 001002 or 001-002
        // (key 001_002). A line with no group, or with -1, matches nothing.
        var lineKey = NormalizeGroupKey(lineCode ?? string.Empty);
        if (lineKey.Length == 0)
            return false;
        if (lineKey == normalizedRuleGroup)
            return true;
        return lineKey.StartsWith(normalizedRuleGroup, StringComparison.OrdinalIgnoreCase);
    }

    private static bool DocumentContainsGoodsGroup(string ruleGroupRaw, LineState[] states)
    {
        // Surrounding single quotes are removed, so ContainsGGroup='001' works like
        // ContainsGGroup=001. The test covers every line, whatever the context mode.
        var ruleGroup = NormalizeGroupKey(ruleGroupRaw.Trim().Trim('\''));
        if (ruleGroup.Length == 0)
            return false;
        return states.Any(s => LineMatchesGroup(s.GroupCode, ruleGroup));
    }

    /// <summary>
    /// Splits on commas outside parentheses: "A, (1,2), 3" gives "A", "(1,2)" and "3". The last
    /// piece is always added, so an empty input yields one empty argument.
    /// </summary>
    private static List<string> SplitCheapestArgs(string inner)
    {
        var list = new List<string>();
        var depth = 0;
        var start = 0;
        for (var i = 0; i < inner.Length; i++)
        {
            if (inner[i] == '(')
                depth++;
            else if (inner[i] == ')')
                depth--;
            else if (inner[i] == ',' && depth == 0)
            {
                list.Add(inner[start..i].Trim());
                start = i + 1;
            }
        }

        list.Add(inner[start..].Trim());
        return list;
    }

    /// <summary>GGroupQtty A → переменная ggroupqtty_a из контекста.</summary>
    private static string ReplaceGGroupQttyInExpr(string expr, Dictionary<string, string> ctx)
    {
        // Replaces GGroupQtty 001 \ 3 with 7 \ 3 when group 001 holds 7 units, or with 0 \ 3 when
        // the group is absent. The group name is the next run of non-space characters, so an
        // operator written directly after it becomes part of the name.
        return Regex.Replace(
            expr,
            @"(?i)GGroupQtty\s+(\S+)",
            m =>
            {
                var g = NormalizeGroupKey(m.Groups[1].Value);
                return ctx.TryGetValue("ggroupqtty_" + g, out var v) ? v : "0";
            });
    }

    private static bool EvaluateOneCondition(
        string cond,
        Dictionary<string, string> ctx,
        LineState[] states,
        IReadOnlyList<PriceRulePreviewRequest> requests)
    {
        // Only one leading NOT is read here. The special forms are tried in a fixed order before
        // the generic key-operator-value form, and a condition matching none of them is false,
        // even under NOT.
        cond = cond.Trim();
        var neg = false;
        if (cond.StartsWith("NOT ", StringComparison.OrdinalIgnoreCase))
        {
            neg = true;
            cond = cond[4..].Trim();
        }

        // GGroupQtty <group> op <number> compares the group's total quantity from the context,
        // using 0 when the group has no lines. The right side is read as a plain number, not an
        // expression, and unreadable text counts as 0. With 4 units in group 001, GGroupQtty 001
        // >= 3 holds.
        var gge = Regex.Match(cond, @"^(?i)GGroupQtty\s+(\S+)\s*(=|>=|<=|>|<)\s*(\S+)$");
        if (gge.Success)
        {
            var g = NormalizeGroupKey(gge.Groups[1].Value);
            var ggOp = gge.Groups[2].Value.Trim();
            var ggRhsRaw = gge.Groups[3].Value.Trim();
            ctx.TryGetValue("ggroupqtty_" + g, out var ggLv);
            double.TryParse((ggLv ?? "0").Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var ld);
            double.TryParse(ggRhsRaw.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var rd);
            var ok = CompareNums(ld, rd, ggOp);
            return neg ? !ok : ok;
        }

        var av = Regex.Match(cond, @"^(?i)AdditionalGoodValue\s*=\s*(.+)$");
        if (av.Success)
        {
            var ok = EvaluateAdditionalGoodValue(av.Groups[1].Value.Trim(), states, ctx);
            return neg ? !ok : ok;
        }

        var wdm = Regex.Match(cond, @"^(?i)Weekdays\s*=\s*(.+)$");
        if (wdm.Success)
        {
            var ok = EvaluateWeekdaysMask(wdm.Groups[1].Value.Trim().Trim('\''), requests);
            return neg ? !ok : ok;
        }

        var cgm = Regex.Match(cond, @"^(?i)ContainsGGroup\s*=\s*(.+)$");
        if (cgm.Success)
        {
            var hit = DocumentContainsGoodsGroup(cgm.Groups[1].Value, states);
            return neg ? !hit : hit;
        }

        var m = Regex.Match(cond, @"^(?i)([A-Za-z_][A-Za-z0-9_]*)\s*(=|>=|<=|>|<)\s*(.+)$");
        if (!m.Success)
            return false;

        // The key is lower-cased before MapConditionKey, and surrounding single quotes are removed
        // from the right side.
        var key = m.Groups[1].Value.ToLowerInvariant();
        var op = m.Groups[2].Value.Trim();
        var rhsRaw = m.Groups[3].Value.Trim().Trim('\'');

        var mapped = MapConditionKey(key);

        // In document mode, a LotEndDate condition holds if any line with a lot end date compares
        // true; lines without one are skipped. When data is missing or a date cannot be read, the
        // result is neg: the condition is false, but its NOT form holds. So NOT LotEndDate < Today
        // passes for a line with no lot end date.
        if (string.Equals(mapped, "lotenddate", StringComparison.OrdinalIgnoreCase))
        {
            if (ctx.TryGetValue("_document_eval", out var leD) && leD == "1")
            {
                if (!TryResolvePriceRuleRhsDate(rhsRaw, requests, out var rdDoc))
                    return neg;
                foreach (var req in requests)
                {
                    if (req.LotEndDate is not { } led)
                        continue;
                    if (CompareDateParts(led.Date, rdDoc, op))
                        return !neg;
                }

                return neg;
            }

            ctx.TryGetValue("lotenddate", out var lvRaw);
            lvRaw ??= string.Empty;
            if (string.IsNullOrWhiteSpace(lvRaw))
                return neg;
            if (!TryParseDateFlexible(lvRaw.Trim(), out var ld))
                return neg;
            if (!TryResolvePriceRuleRhsDate(rhsRaw, requests, out var rd))
                return neg;
            var okDate = CompareDateParts(ld.Date, rd, op);
            return neg ? !okDate : okDate;
        }

        // In document mode, each line's days left is floor(lot end − document date), or -1 without
        // a lot end date. The right side is evaluated in that line's own context, built with
        // unpaid and turnover sums of 0. One passing line is enough, and since a line with no lot
        // counts as -1, LotDaysLeft <= 7 holds for it.
        if (string.Equals(mapped, "lotdaysleft", StringComparison.OrdinalIgnoreCase)
            && ctx.TryGetValue("_document_eval", out var ld0) && ld0 == "1")
        {
            for (var i = 0; i < requests.Count; i++)
            {
                var req = requests[i];
                var baseD = (req.Date ?? DateTime.Today).Date;
                var daysLeft = req.LotEndDate.HasValue
                    ? Math.Floor((req.LotEndDate.Value.Date - baseD).TotalDays)
                    : -1;
                var ctxLine = BuildContext(states, requests, 0, 0, i);
                var rhsExpr = rhsRaw;
                if (TryEvalExpression(rhsRaw, 0, 0, 0, ctxLine, out var rhs0))
                    rhsExpr = rhs0.ToString(CultureInfo.InvariantCulture);
                if (!double.TryParse(rhsExpr.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var rd)
                    || !CompareNums(daysLeft, rd, op))
                {
                    continue;
                }

                return !neg;
            }

            return neg;
        }

        // GoodQtySum means the quantity of the current good across all lines in line mode, and the
        // quantity of the whole document in document mode.
        if (key is "goodqtysum" or "goodqttysum")
        {
            if (ctx.TryGetValue("_document_eval", out var de3) && de3 == "1")
                mapped = "varglobalquantity";
        }

        if (mapped == "good"
            && ctx.TryGetValue("_document_eval", out var demGood)
            && demGood == "1")
        {
            // In document mode, Good=N (or a list N,M) holds when any line carries one of those
            // good ids. A non-integer item matches no line.
            var inDoc = rhsRaw.Split(',', StringSplitOptions.TrimEntries)
                .Any(item => int.TryParse(item, NumberStyles.Integer, CultureInfo.InvariantCulture, out var gid) && states.Any(s => s.GoodId == gid));
            return neg ? !inDoc : inDoc;
        }

        // A key missing from the context compares as an empty string, which matches only an empty
        // right side under "=".
        ctx.TryGetValue(mapped, out var lv);
        lv ??= string.Empty;
        var rv = rhsRaw;
        // The right side is evaluated as an expression only when the left side is numeric. Text
        // keys such as partnergroup therefore compare literally, and an "=" comma list is left
        // for the membership check in CompareValues.
        if (!(op == "=" && rhsRaw.Contains(',')) && TryEvalExpression(rhsRaw, 0, 0, 0, ctx, out var rnum)
            && double.TryParse(lv.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out _))
        {
            // Example: DocTotal >= 500*2 with a DocTotal of 1500 compares 1500 with 1000. In this
            // evaluation, price, discount and qtty read the zero arguments rather than the line
            // values in the context. Other names, such as goodprcin or prcsum, are looked up in
            // the context.
            rv = rnum.ToString(CultureInfo.InvariantCulture);
        }
        var holds = CompareValues(lv, rv, op, mapped);
        return neg ? !holds : holds;
    }

    /// <summary>
    /// Сводит синонимы ключей условий IF к ключам контекста; цены GoodPriceOutNN / GoodPrcOutNN — через <see cref="MapGoodPriceOutKey"/>.
    /// </summary>
    private static string MapConditionKey(string k)
    {
        // Keys arrive lower-cased, and synonyms collapse to one context key, e.g. quantitysum to
        // qtty and paymentsum to unpaiddocumentssum. An unlisted key, such as price or discount,
        // passes through MapGoodPriceOutKey unchanged and is looked up as written.
        return k switch
        {
            "partner" => "partner",
            "operation" or "opertype" => "operation",
            "object" => "object",
            "user" => "user",
            "usergroup" => "usergroup",
            "partnergroup" => "partnergroup",
            "objectgroup" => "objectgroup",
            "date" => "date",
            "time" => "time",
            "good" => "good",
            "qtty" => "qtty",
            "documentsum" or "documentsums" or "varglobalsum" => "documentsum",
            "doctotal" => "doctotal",
            "varglobalquantity" or "globalquantitysum" => "varglobalquantity",
            "goodqtytysum" or "goodqtysum" or "goodqttysum" => "goodqtysum",
            "varglobalrows" => "varglobalrows",
            "varglobalpricesum" => "varglobalpricesum",
            "unpaiddocumentssum" or "unpaiddocumentsum" or "paymentsum" => "unpaiddocumentssum",
            "prcsum" => "prcsum",
            "quantitysum" => "qtty",
            "lotenddate" or "lot_end_date" => "lotenddate",
            "lotdaysleft" or "daystolotend" => "lotdaysleft",
            "catalog3" or "shelflifedays" or "goodcatalog3" => "catalog3",
            "goodgroup" => "goodgroup",
            "goodprcin" or "goodpricein" => "goodprcin",
            "turnoversum" or "turnover" => "turnoversum",
            "weekdays" => "weekdays",
            _ => MapGoodPriceOutKey(k)
        };
    }

    /// <summary>
    /// Условия на цены 1–10: goodprcoutN / goodpriceoutN → goodprcoutNN.
    /// </summary>
    private static string MapGoodPriceOutKey(string k)
    {
        // goodprcout3 and goodpriceout3 both become goodprcout03, the key that BuildContext fills.
        // Numbers outside 1–10, such as goodprcout11, are returned unchanged.
        var m = Regex.Match(k, @"^goodprcout(\d{1,2})$");
        if (m.Success && int.TryParse(m.Groups[1].Value, out var ix) && ix is >= 1 and <= 10)
            return $"goodprcout{ix:D2}";

        m = Regex.Match(k, @"^goodpriceout(\d{1,2})$");
        if (m.Success && int.TryParse(m.Groups[1].Value, out var ix2) && ix2 is >= 1 and <= 10)
            return $"goodprcout{ix2:D2}";

        return k;
    }

    private static bool CompareValues(string leftRaw, string rightRaw, string op, string key)
    {
        // Dates compare by day. Both sides must parse as dd.MM.yyyy or yyyy-MM-dd, otherwise the
        // condition is false for every operator; the context supplies date as dd.MM.yyyy.
        if (key == "date")
        {
            if (!TryParseDateFlexible(leftRaw, out var ld) || !TryParseDateFlexible(rightRaw, out var rd))
                return false;
            return op switch
            {
                "=" => ld.Date == rd.Date,
                ">=" => ld.Date >= rd.Date,
                "<=" => ld.Date <= rd.Date,
                ">" => ld.Date > rd.Date,
                "<" => ld.Date < rd.Date,
                _ => false
            };
        }

        // With "=", a comma list means membership: Partner = 5,7,9 holds for partner 7. Numbers
        // compare within 1e-6 and text items case-insensitively, as in PartnerGroup = VIP,Gold. A
        // right side that also contains a semicolon skips this path.
        if (op == "=" && rightRaw.Contains(',') && !rightRaw.Contains(';'))
        {
            return rightRaw.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .Any(item => double.TryParse(leftRaw, NumberStyles.Float, CultureInfo.InvariantCulture, out var l)
                             && double.TryParse(item.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var r)
                                 ? Math.Abs(l - r) < 1e-6
                                 : string.Equals(leftRaw.Trim(), item, StringComparison.OrdinalIgnoreCase));
        }

        // Otherwise, if both sides are numeric, they compare as numbers, and a decimal comma is
        // accepted.
        if (double.TryParse(leftRaw.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var ln)
            && double.TryParse(rightRaw.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var rn))
        {
            return CompareNums(ln, rn, op);
        }

        // Text compares only for equality, ignoring case; >, <, >= and <= on text are always
        // false.
        return op == "=" && string.Equals(leftRaw.Trim(), rightRaw.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Equality allows a difference below 1e-6, and an unknown operator gives false.
    /// </summary>
    private static bool CompareNums(double l, double r, string op) => op switch
    {
        "=" => Math.Abs(l - r) < 1e-6,
        ">=" => l >= r,
        "<=" => l <= r,
        ">" => l > r,
        "<" => l < r,
        _ => false
    };

    /// <summary>
    /// Маска 7 бит для <c>AdditionalGoodValue=0101000</c>: B1–B3, C1–C3, Name.
    /// В условии <c>AdditionalGoodValue=0101000;CAT101</c> подстрока после <c>;</c> ищется в каждом из выбранных полей.
    /// </summary>
    private static bool EvaluateAdditionalGoodValue(string spec, LineState[] states, Dictionary<string, string> ctx)
    {
        // The spec is a 7-character 0/1 mask, optionally followed by ";" and a search text. For
        // 0101000;CAT, the line's B2 and C1 must both be present and contain CAT, ignoring case.
        // In line mode only the line at _line_index is checked; in document mode any one line is
        // enough.
        var maskPart = spec;
        string? needle = null;
        var sep = spec.IndexOf(';');
        if (sep >= 0)
        {
            maskPart = spec[..sep].Trim();
            needle = spec[(sep + 1)..].Trim();
        }

        // A mask of the wrong length, or with other characters, makes the condition false.
        if (maskPart.Length != 7 || !maskPart.All(c => c is '0' or '1'))
            return false;

        var oneDoc = ctx.TryGetValue("_document_eval", out var de) && de == "1";
        if (!oneDoc)
        {
            return ctx.TryGetValue("_line_index", out var idxStr)
                   && int.TryParse(idxStr, out var idx)
                   && idx >= 0 && idx < states.Length
                   && LineMatchesAdditionalMask(states[idx], maskPart, needle);
        }

        foreach (var s in states)
        {
            if (LineMatchesAdditionalMask(s, maskPart, needle))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Mask positions follow B1, B2, B3, C1, C2, C3, Name. Every selected field must be non-empty
    /// and, when a search text is given, contain it; an all-zero mask never matches.
    /// </summary>
    private static bool LineMatchesAdditionalMask(LineState s, string mask, string? needle)
    {
        var parts = new[] { s.B1, s.B2, s.B3, s.C1, s.C2, s.C3, s.Name };
        for (var i = 0; i < 7; i++)
        {
            if (mask[i] != '1')
                continue;
            var v = parts[i];
            if (string.IsNullOrEmpty(v))
                return false;
            if (needle != null && !v.Contains(needle, StringComparison.OrdinalIgnoreCase))
                return false;
        }

        return mask.Contains('1');
    }

    /// <summary>
    /// Sums over all lines as they stand now. A line with quantity 2, price 100 and discount 10
    /// adds 180 to DocTotal, 200 to GrossSum, and 2 to QtyAll and to its good's quantity. A NaN or
    /// infinite quantity counts as 0, and group totals are added only for lines with a group code.
    /// </summary>
    private static DocumentAggregates ComputeDocumentAggregates(LineState[] states)
    {
        var agg = new DocumentAggregates();
        for (var i = 0; i < states.Length; i++)
        {
            var s = states[i];
            var q = s.Qtty;
            if (double.IsNaN(q) || double.IsInfinity(q))
                q = 0;
            var d = Math.Clamp(s.Discount, 0, 100);
            var lineMoney = q * s.Price * (1 - d / 100);
            agg.DocTotal += lineMoney;
            agg.GrossSum += q * s.Price;
            agg.QtyAll += q;
            agg.GoodQty[s.GoodId] = agg.GoodQty.GetValueOrDefault(s.GoodId) + q;

            if (!string.IsNullOrWhiteSpace(s.GroupCode))
            {
                AddGroupRollup(agg.GroupMoney, s.GroupCode, lineMoney);
                AddGroupRollupQty(agg.GroupQty, s.GroupCode, q);
            }
        }

        return agg;
    }

    /// <summary>
    /// Flattens everything a condition or expression can refer to into string values formatted with
    /// the invariant culture, under case-insensitive keys. A negative lineIndex builds a document
    /// context marked by _document_eval. Otherwise _line_index is set and the line's own keys are
    /// added.
    /// </summary>
    private static Dictionary<string, string> BuildContext(
        LineState[] states,
        IReadOnlyList<PriceRulePreviewRequest> requests,
        double unpaid,
        double turnoverSum,
        int lineIndex,
        DocumentAggregates? precomputed = null)
    {
        var ctx = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var oneDocumentOnly = lineIndex < 0;
        if (oneDocumentOnly)
            ctx["_document_eval"] = "1";
        else
            ctx["_line_index"] = lineIndex.ToString(CultureInfo.InvariantCulture);

        // Without precomputed aggregates, as in the document-mode lotdaysleft check, the lines are
        // summed again here.
        var agg = precomputed ?? ComputeDocumentAggregates(states);

        ctx["doctotal"] = agg.DocTotal.ToString(CultureInfo.InvariantCulture);
        ctx["documentsum"] = agg.DocTotal.ToString(CultureInfo.InvariantCulture);

        // Group totals are stored per normalized key, including the three-character prefixes added
        // by the rollups: money as group_<key>, quantity as ggroupqtty_<key>, and quantity per
        // good as goodqtysum_<id>.
        foreach (var kv in agg.GroupMoney)
        {
            if (kv.Key.Length > 0)
                ctx["group_" + kv.Key] = kv.Value.ToString(CultureInfo.InvariantCulture);
        }

        foreach (var kv in agg.GroupQty)
        {
            if (kv.Key.Length > 0)
                ctx["ggroupqtty_" + kv.Key] = kv.Value.ToString(CultureInfo.InvariantCulture);
        }

        foreach (var kv in agg.GoodQty)
            ctx["goodqtysum_" + kv.Key] = kv.Value.ToString(CultureInfo.InvariantCulture);

        ctx["varglobalquantity"] = agg.QtyAll.ToString(CultureInfo.InvariantCulture);
        ctx["varglobalrows"] = states.Length.ToString(CultureInfo.InvariantCulture);
        ctx["varglobalpricesum"] = agg.GrossSum.ToString(CultureInfo.InvariantCulture);
        ctx["unpaiddocumentssum"] = unpaid.ToString(CultureInfo.InvariantCulture);
        ctx["turnoversum"] = turnoverSum.ToString(CultureInfo.InvariantCulture);

        // Header values (partner, operation, object, user, groups, date and time) always come from
        // the first request; with no requests they are absent.
        var r0 = requests.Count > 0 ? requests[0] : null;
        if (r0 != null)
        {
            ctx["partner"] = r0.PartnerId.ToString(CultureInfo.InvariantCulture);
            ctx["operation"] = r0.OperationType.ToString(CultureInfo.InvariantCulture);
            ctx["object"] = r0.ObjectId.ToString(CultureInfo.InvariantCulture);
            ctx["partnergroup"] = (r0.PartnerGroup ?? "").Trim();
            ctx["objectgroup"] = (r0.ObjectGroup ?? "").Trim();
            ctx["user"] = r0.UserId.ToString(CultureInfo.InvariantCulture);
            ctx["usergroup"] = (r0.UserGroup ?? "").Trim();
            var dt = (r0.Date ?? DateTime.Today);
            // The dd.MM.yyyy format matches what TryParseDateFlexible reads for Date conditions,
            // and a missing date falls back to today.
            ctx["date"] = dt.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
            ctx["time"] = dt.ToString("HH:mm", CultureInfo.InvariantCulture);
        }

        if (!oneDocumentOnly && lineIndex >= 0 && lineIndex < states.Length)
        {
            var s = states[lineIndex];
            var req = requests[lineIndex];
            ctx["good"] = s.GoodId.ToString(CultureInfo.InvariantCulture);
            ctx["qtty"] = s.Qtty.ToString(CultureInfo.InvariantCulture);
            ctx["quantitysum"] = s.Qtty.ToString(CultureInfo.InvariantCulture);
            ctx["price"] = s.Price.ToString(CultureInfo.InvariantCulture);
            ctx["discount"] = s.Discount.ToString(CultureInfo.InvariantCulture);
            var dd = Math.Clamp(s.Discount, 0, 100);
            var lineMoney = s.Qtty * s.Price * (1 - dd / 100);
            ctx["prcsum"] = lineMoney.ToString(CultureInfo.InvariantCulture);
            // goodqtysum is the total quantity of this line's good over all lines, e.g. 3 when two
            // lines of the same good hold 1 and 2.
            if (agg.GoodQty.TryGetValue(s.GoodId, out var gq))
                ctx["goodqtysum"] = gq.ToString(CultureInfo.InvariantCulture);

            // The group key is normalized the same way conditions normalize group codes, with the
            // line's own group code taking precedence over the request's.
            var gcode = (s.GroupCode ?? req.GoodsGroupCode ?? "").Trim();
            if (gcode.Length > 0)
                ctx["goodgroup"] = NormalizeGroupKey(gcode);

            // A purchase price of 0 or less is left out, so expressions using goodprcin fail to
            // evaluate and conditions on it see an empty value.
            if (req.GoodPriceIn > 0)
            {
                var gpin = req.GoodPriceIn.ToString(CultureInfo.InvariantCulture);
                ctx["goodprcin"] = gpin;
                ctx["goodpricein"] = gpin;
            }

            AddGoodPriceOutToContext(ctx, req);

            // Days left are whole days between the document date (or today) and the lot end date,
            // so a document on the 10th and a lot end on the 17th give 7. Without a lot end date,
            // lotdaysleft is -1 and lotenddate is absent.
            if (req.LotEndDate is { } lot)
            {
                ctx["lotenddate"] = lot.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                var baseD = (req.Date ?? DateTime.Today).Date;
                var daysLeft = (lot.Date - baseD).TotalDays;
                ctx["lotdaysleft"] = Math.Floor(daysLeft).ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                ctx["lotdaysleft"] = "-1";
            }

            // Catalog3 is exposed under three names only when it parses as a number; a non-numeric
            // value leaves all three absent.
            if (double.TryParse((s.C3 ?? req.GoodCatalog3 ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var shelf))
            {
                var sv = shelf.ToString(CultureInfo.InvariantCulture);
                ctx["catalog3"] = sv;
                ctx["shelflifedays"] = sv;
                ctx["goodcatalog3"] = sv;
            }
        }

        return ctx;
    }

    /// <summary>
    /// Цены единицы для IF: <c>GoodPriceOut01</c> … <c>GoodPriceOut10</c> (и с префиксом <c>GoodPrcOut</c>),
    /// значения из <see cref="PriceRulePreviewRequest"/>; нулевые и отрицательные не добавляются.
    /// </summary>
    private static void AddGoodPriceOutToContext(Dictionary<string, string> ctx, PriceRulePreviewRequest req)
    {
        var vals = new[]
        {
            req.GoodPriceOut1, req.GoodPriceOut2, req.GoodPriceOut3, req.GoodPriceOut4, req.GoodPriceOut5,
            req.GoodPriceOut6, req.GoodPriceOut7, req.GoodPriceOut8, req.GoodPriceOut9, req.GoodPriceOut10
        };
        for (var i = 0; i < vals.Length; i++)
        {
            if (vals[i] <= 0)
                continue;
            // Array position i feeds the keys numbered i + 1 with two digits, so GoodPriceOut1
            // fills goodprcout01 and goodpriceout01.
            var key = $"goodprcout{i + 1:D2}";
            var alt = $"goodpriceout{i + 1:D2}";
            var s = vals[i].ToString(CultureInfo.InvariantCulture);
            ctx[key] = s;
            ctx[alt] = s;
        }
    }

    /// <summary>
    /// Маска дня недели (<c>Weekdays=</c>): 7 цифр <c>'0'</c> или <c>'1'</c> по порядку
    /// пн, вт, ср, чт, пт, сб, вс (<see cref="DayOfWeek.Monday"/> … <see cref="DayOfWeek.Sunday"/>).
    /// День берётся из даты первой строки, иначе — сегодня.
    /// </summary>
    private static bool EvaluateWeekdaysMask(string mask, IReadOnlyList<PriceRulePreviewRequest> requests)
    {
        // Spaces are removed first, so "11111 00" is read as 1111100, Monday to Friday. A mask
        // that is not seven 0/1 characters is false.
        mask = mask.Replace(" ", "", StringComparison.Ordinal);
        if (mask.Length != 7 || mask.Any(c => c != '0' && c != '1'))
            return false;
        var d = requests.Count > 0 ? (requests[0].Date ?? DateTime.Today) : DateTime.Today;
        var idx = d.DayOfWeek switch
        {
            DayOfWeek.Monday => 0,
            DayOfWeek.Tuesday => 1,
            DayOfWeek.Wednesday => 2,
            DayOfWeek.Thursday => 3,
            DayOfWeek.Friday => 4,
            DayOfWeek.Saturday => 5,
            DayOfWeek.Sunday => 6,
            _ => 0
        };
        return mask[idx] == '1';
    }

    /// <summary>KPD_GROUP: префиксы 3 символа — агрегат для ContainsGGroup / сумм группы.</summary>
    private static void AddGroupRollup(Dictionary<string, double> acc, string code, double amount)
    {
        // A code adds its amount to its full key and to every three-character prefix shorter than
        // it, so 001002003 feeds 001002003, 001 and 001002. Prefixes are cut from the trimmed code
        // before normalization, so a code of three characters or fewer feeds only itself. This
        // lets a parent group's totals include its subgroups.
        var c = code.Trim();
        if (c.Length == 0)
            return;
        var full = NormalizeGroupKey(c);
        if (full.Length > 0)
            acc[full] = acc.GetValueOrDefault(full) + amount;
        for (var len = 3; len < c.Length; len += 3)
        {
            var pref = NormalizeGroupKey(c[..len]);
            if (pref.Length > 0)
                acc[pref] = acc.GetValueOrDefault(pref) + amount;
        }
    }

    /// <summary>KPD_GROUP «root»: префиксы 3 символа, как и в <see cref="AddGroupRollup"/>, но в счётчик числом добавляется количество.</summary>
    private static void AddGroupRollupQty(Dictionary<string, double> acc, string code, double q)
    {
        // Uses the same prefix scheme as AddGroupRollup, so GGroupQtty 001 also counts units of
        // lines in subgroups such as 001002.
        var c = code.Trim();
        if (c.Length == 0)
            return;
        var full = NormalizeGroupKey(c);
        if (full.Length > 0)
            acc[full] = acc.GetValueOrDefault(full) + q;
        for (var len = 3; len < c.Length; len += 3)
        {
            var pref = NormalizeGroupKey(c[..len]);
            if (pref.Length > 0)
                acc[pref] = acc.GetValueOrDefault(pref) + q;
        }
    }

    /// <summary>
    /// Строковый код группы нормализуется в ключ: нижний регистр, все символы кроме букв и цифр — <c>_</c>,
    /// крайние <c>_</c> отбрасываются. <c>-1</c> / пусто = «без группы».
    /// </summary>
    private static string NormalizeGroupKey(string code)
    {
        // "  AB-12 " becomes ab_12, and "(001)" becomes 001. Blank input and -1 give an empty key,
        // which callers treat as no group.
        if (string.IsNullOrWhiteSpace(code))
            return "";
        var t = code.Trim().ToLowerInvariant();
        if (t == "-1")
            return "";
        var sb = new StringBuilder();
        foreach (var ch in t)
            sb.Append(char.IsLetterOrDigit(ch) ? ch : '_');

        return sb.ToString().Trim('_');
    }

    /// <summary>
    /// Turns non-breaking spaces into spaces and the ≤ and ≥ signs into &lt;= and &gt;=, then
    /// collapses whitespace runs to one space. The " THEN " and " AND " searches elsewhere rely on
    /// that single space.
    /// </summary>
    private static string NormalizeWs(string s)
    {
        if (string.IsNullOrEmpty(s))
            return string.Empty;
        return Regex.Replace(
            s.Replace("\u00A0", " ", StringComparison.Ordinal)
                .Replace("≤", "<=", StringComparison.Ordinal)
                .Replace("≥", ">=", StringComparison.Ordinal)
                .Trim(),
            @"\s+", " ");
    }

    private static bool TryParseDateFlexible(string value, out DateTime dt)
    {
        value = value.Trim();
        // Only exact formats parse: day.month.year with two-digit day and month, or ISO
        // year-month-day. A single-digit day or a value with a time part fails.
        if (DateTime.TryParseExact(value, "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
            return true;
        return DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt);
    }

    /// <summary>
    /// Правая часть сравнения с датой: ISO/ДД.ММ.ГГГГ или переменные <c>Today</c>, <c>Date</c> предпросмотра.
    /// </summary>
    private static bool TryResolvePriceRuleRhsDate(
        string rhsRaw,
        IReadOnlyList<PriceRulePreviewRequest> requests,
        out DateTime dt)
    {
        // Today gives the current date, and Date gives the first request's date when it has one.
        // Anything else must be a literal date, so Date with no request date fails.
        dt = default;
        var r = rhsRaw.Trim().Trim('\'');
        if (r.Equals("Today", StringComparison.OrdinalIgnoreCase))
        {
            dt = DateTime.Today;
            return true;
        }

        var req0 = requests.Count > 0 ? requests[0] : null;
        if (r.Equals("Date", StringComparison.OrdinalIgnoreCase) && req0?.Date != null)
        {
            dt = req0.Date.Value.Date;
            return true;
        }

        return TryParseDateFlexible(r, out dt);
    }

    private static bool CompareDateParts(DateTime ld, DateTime rd, string op) => op switch
    {
        "=" => ld.Date == rd.Date,
        ">=" => ld.Date >= rd.Date,
        "<=" => ld.Date <= rd.Date,
        ">" => ld.Date > rd.Date,
        "<" => ld.Date < rd.Date,
        _ => false
    };

    /// <summary>
    /// Substitutes GGroupQtty, turns every comma into a decimal point (0,9 becomes 0.9), tokenizes
    /// and parses. Success needs all tokens consumed, so "5 5" stops after the first 5 and fails.
    /// Any exception, such as from an unknown or non-numeric name, makes the call return false.
    /// </summary>
    private static bool TryEvalExpression(
        string expr,
        double price,
        double discount,
        double qtty,
        Dictionary<string, string> ctx,
        out double result)
    {
        result = 0;
        var s = ReplaceGGroupQttyInExpr(expr.Trim(), ctx);

        try
        {
            s = s.Replace(',', '.');
            var tokens = TokenizeExpr(s);
            var pos = 0;
            result = ParseAdd(tokens, ref pos, price, discount, qtty, ctx);
            return pos >= tokens.Count;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Numbers are runs of digits and dots, so 1.2.3 is one token that later fails to parse. Names
    /// are runs of letters, digits and underscores, lower-cased to match context keys. Operators
    /// are + - * / \ % and parentheses.
    /// </summary>
    private static List<string> TokenizeExpr(string s)
    {
        var list = new List<string>();
        var i = 0;
        while (i < s.Length)
        {
            if (char.IsWhiteSpace(s[i])) { i++; continue; }
            if (s[i] == '(' || s[i] == ')') { list.Add(s[i].ToString()); i++; continue; }
            if ("+-*/\\%".Contains(s[i])) { list.Add(s[i].ToString()); i++; continue; }
            if (char.IsDigit(s[i]) || (s[i] == '.' && i + 1 < s.Length && char.IsDigit(s[i + 1])))
            {
                var j = i;
                while (j < s.Length && (char.IsDigit(s[j]) || s[j] == '.')) j++;
                list.Add(s[i..j]);
                i = j;
                continue;
            }

            var start = i;
            while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_')) i++;
            // Any other character, such as '=', '&' or ':', cannot start a token, so the
            // expression fails to evaluate.
            if (i == start)
                throw new FormatException();
            list.Add(s[start..i].ToLowerInvariant());
        }

        return list;
    }

    /// <summary>
    /// Addition and subtraction bind loosest and associate left: 10 - 2 - 3 gives 5, and 2 + 3 * 4
    /// gives 14.
    /// </summary>
    private static double ParseAdd(List<string> t, ref int pos, double p, double d, double q, Dictionary<string, string> ctx)
    {
        var v = ParseMul(t, ref pos, p, d, q, ctx);
        while (pos < t.Count && (t[pos] == "+" || t[pos] == "-"))
        {
            var op = t[pos++];
            var r = ParseMul(t, ref pos, p, d, q, ctx);
            v = op == "+" ? v + r : v - r;
        }

        return v;
    }

    private static double ParseMul(List<string> t, ref int pos, double p, double d, double q, Dictionary<string, string> ctx)
    {
        var v = ParseUnary(t, ref pos, p, d, q, ctx);
        while (pos < t.Count && (t[pos] == "*" || t[pos] == "/" || t[pos] == "\\" || t[pos] == "%"))
        {
            var op = t[pos++];
            var r = ParseUnary(t, ref pos, p, d, q, ctx);
            // Division by zero in any form yields 0 rather than infinity. "\" divides and rounds
            // down, so 7 \ 2 is 3 and -7 \ 2 is -4; "%" keeps the sign of the left operand.
            v = op switch
            {
                "*" => v * r,
                "/" => r == 0 ? 0 : v / r,
                "\\" => r == 0 ? 0 : Math.Floor(v / r),
                "%" => r == 0 ? 0 : v % r,
                _ => v
            };
        }

        return v;
    }

    /// <summary>
    /// A missing closing parenthesis is tolerated, so (1+2 gives 3, while running out of tokens, as
    /// in "5 +", throws. price, discount and qtty come from the arguments, and goodprcin and
    /// goodpricein read the goodprcin context key. Any other name must have a numeric context
    /// value, or the exception fails the whole expression.
    /// </summary>
    private static double ParseUnary(List<string> t, ref int pos, double p, double d, double q, Dictionary<string, string> ctx)
    {
        if (pos < t.Count && t[pos] == "-")
        {
            pos++;
            return -ParseUnary(t, ref pos, p, d, q, ctx);
        }

        if (pos < t.Count && t[pos] == "+")
        {
            pos++;
            return ParseUnary(t, ref pos, p, d, q, ctx);
        }

        if (pos < t.Count && t[pos] == "(")
        {
            pos++;
            var v = ParseAdd(t, ref pos, p, d, q, ctx);
            if (pos < t.Count && t[pos] == ")")
                pos++;
            return v;
        }

        if (pos >= t.Count)
            throw new InvalidOperationException();

        var tok = t[pos++];
        if (double.TryParse(tok, NumberStyles.Float, CultureInfo.InvariantCulture, out var num))
            return num;
        return tok switch
        {
            "price" => p,
            "discount" => d,
            "qtty" => q,
            "goodprcin" or "goodpricein" => ctx.TryGetValue("goodprcin", out var g) && double.TryParse(g.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var gd) ? gd : throw new InvalidOperationException(),
            _ => ctx.TryGetValue(tok, out var cv) && double.TryParse(cv.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var cn) ? cn : throw new InvalidOperationException()
        };
    }

    /// <summary>
    /// A mutable working copy of one line, changed in place by successive rules. The barcode,
    /// catalog and name fields feed AdditionalGoodValue, and C3 feeds catalog3.
    /// </summary>
    private sealed class LineState
    {
        public double Price;
        public double Discount;
        public double Qtty;
        public int GoodId;
        /// <summary>Код группы товара строки.</summary>
        public string? GroupCode;
        public string? B1;
        public string? B2;
        public string? B3;
        public string? C1;
        public string? C2;
        public string? C3;
        public string? Name;
        /// <summary>Текущее примечание строки для накопления <c>Note</c> в серии THEN.</summary>
        public string Note = "";
    }

    /// <summary>
    /// Totals recomputed before each evaluated rule. DocTotal is net of discounts, GrossSum is
    /// before discounts, and QtyAll is the total quantity. The group dictionaries are keyed by
    /// normalized code and prefix, and GoodQty by good id.
    /// </summary>
    private sealed class DocumentAggregates
    {
        public double DocTotal;
        public double GrossSum;
        public double QtyAll;
        public Dictionary<string, double> GroupMoney = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>Сумма <b>количества</b> по группе товара, для <c>GGroupQtty A</c>.</summary>
        public Dictionary<string, double> GroupQty = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<int, double> GoodQty = new();
    }
}
