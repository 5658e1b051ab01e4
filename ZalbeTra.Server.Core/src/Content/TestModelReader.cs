/*
 * Builds an ImportTest model from catalog data for one test id. It fills the name, timing and
 * ordered parts, then converts each question recursively into ImportQuestion trees. Each tree
 * holds its answers and child questions. Numeric fields are narrowed to float and sbyte during the
 * copy.
 */
using ZalbeTra.Server.Core;
using ZalbeTra.Server.Core.Persistence;

namespace ZalbeTra.Server.Core.Content;

public static class TestModelReader
{
    public static ImportTest Read(ExamCatalog catalog, int testId)
    {
        var model = new ImportTest();
        // Name and parts are looked up under the id RootTestId returns, while timing and questions
        // use testId itself.
        var rootId = catalog.RootTestId(testId);
        // Name becomes the type's default value when no name is stored for the root id.
        model.Name = catalog.TestNames.GetValueOrDefault(rootId);
        var timing = catalog.TimingForTest(testId);
        model.TimingScope = timing.Scope;
        model.PartTimes = timing.PartTimes;
        model.QuestionSec = timing.QuestionSec;

        foreach (var question in catalog.QuestionsOf(testId))
            model.Questions.Add(ToImport(catalog, question));
        // With no parts entry for the root, Parts stays empty; otherwise parts are added in
        // ascending DisplayIndex.
        if (catalog.PartsByTest.TryGetValue(rootId, out var parts))
            foreach (var part in parts.OrderBy(p => p.DisplayIndex))
                model.Parts.Add(new ImportPart
                {
                    DisplayIndex = part.DisplayIndex,
                    GroupKey = part.GroupKey,
                    Html = part.Html,
                    Score = part.Score,
                    Duration = (float)part.Duration,
                    QuestionType = (sbyte)part.QuestionType,
                    LayoutCols = part.LayoutCols,
                    FixedOrder = part.FixedOrder,
                });
        return model;
    }

    /// <summary>
    /// Converts one question and calls itself for each child returned by ChildrenOf. Children are
    /// nested under InverseParent, each carrying its own answers and children.
    /// </summary>
    private static ImportQuestion ToImport(ExamCatalog catalog, QuestionRecord q)
    {
        var item = new ImportQuestion
        {
            Id = q.Id,
            QuestionType = (sbyte)q.Type,
            HtmlContent = q.Html,
            Score = (float)q.Score,
            Code = q.Code,
            AllowedChoices = (sbyte)q.AllowedChoices,
            DisplayType = (sbyte)q.DisplayType,
            ChildCols = q.ChildCols,
            MixChildren = q.MixChildren,
            Mixable = q.Mixable,
            QuestionGroup = q.Group,
            Note = q.Note,
        };
        // Answers are copied in ascending DisplayIndex, whatever order the record holds them in.
        foreach (var a in q.Answers.OrderBy(a => a.DisplayIndex))
            item.Answers.Add(new ImportAnswer
            {
                Id = a.Id,
                HtmlContent = a.Html,
                IsCorrected = a.IsCorrected,
                IsFixed = a.IsFixed,
                Score = (float)a.Score,
                DisplayIndex = a.DisplayIndex,
                Note = a.Note,
                FillOptions = a.FillOptions,
            });
        foreach (var child in catalog.ChildrenOf(q.Id))
            item.InverseParent.Add(ToImport(catalog, child));
        return item;
    }
}
