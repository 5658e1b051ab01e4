using System.Collections.Generic;

namespace ZalbeTra.Server.App.Views;

/// <summary>Один пункт подменю: строковый ключ (стабильный для БД), иконка, подпись, подсказка.</summary>
public sealed record ActionPick(string Key, string Icon, string Name, string Hint, string Group = "");

/// <summary>Группа пунктов с заголовком.</summary>
public sealed record ActionPickGroup(string Title, IReadOnlyList<ActionPick> Items, int Columns)
{
    /// <summary>
    /// Null and empty Title both mean no title; a whitespace-only Title still counts as one.
    /// </summary>
    public bool HasTitle => !string.IsNullOrEmpty(Title);
}
