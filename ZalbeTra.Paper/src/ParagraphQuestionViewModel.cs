using ZalbeTra.Shared.Exam;

namespace ZalbeTra.Paper;

/// <summary>
/// Paragraf: grupa pytań-dzieci numerowanych kolejno od numeru paragrafu; odpowiedzi dzieci
/// są przekazywane dalej z ich własnym id.
/// </summary>
public sealed class ParagraphQuestionViewModel : QuestionViewModel
{
    /// <summary>Dzieci w porządku wyświetlania.</summary>
    public IReadOnlyList<QuestionViewModel> Children { get; }

    /// <summary>Paragraf jest odpowiedziany, gdy każde dziecko jest odpowiedziane.</summary>
    public override bool IsAnswered =>
        Children.Count > 0 && Children.All(ch => ch.IsAnswered);

    /// <summary>
    /// A paragraph with no children has zero leaves and is never counted as answered.
    /// </summary>
    public override int LeafCount => Children.Sum(c => c.LeafCount);

    public ParagraphQuestionViewModel(int number, QuestionDto q) : base(number, q)
    {
        var kids = new List<QuestionViewModel>();
        // Children are numbered from the paragraph's own number; e.g. number 5 with children of 1,
        // 2 and 1 leaves gives them 5, 6 and 8.
        int cn = number;
        foreach (var child in q.Children ?? Array.Empty<QuestionDto>())
        {
            var vm = Create(cn, child);
            // Advancing by leaf count, not by one, keeps nested paragraphs from sharing numbers
            // with later siblings.
            cn += vm.LeafCount;
            vm.AnswerChanged += (id, text) =>
            {
                // Odpowiedź dziecka idzie dalej z jego własnym id.
                RaiseAnswer(id, text);
                // A child's answer can change whether every child is answered, so the paragraph's
                // answered state is refreshed too.
                OnPropertyChanged(nameof(IsAnswered));
            };
            kids.Add(vm);
        }
        Children = kids;
    }

    // Paragraf nie przechowuje własnego stanu — odpowiedzi trzymają dzieci.
    public override void Restore(string? answersText) { }

    /// <summary>
    /// Przenosi na dzieci stan bieżący i zablokowany.
    /// </summary>
    protected override void MirrorStateToChildren()
    {
        foreach (var c in Children)
        {
            c.IsCurrent = IsCurrent;
            c.IsLocked = IsLocked;
        }
    }
}
