namespace ElmeRo.Core.Finance;


/// <summary>A screen action the user can take, projected onto the signed-in account.</summary>
public enum FinanceAction
{
    /// <summary>Loading the unpaid obligations list.</summary>
    DebtsList,

    /// <summary>Recording a new obligation.</summary>
    DebtsCreate,

    /// <summary>Editing an obligation.</summary>
    DebtsUpdate,

    /// <summary>Deleting an obligation.</summary>
    DebtsDelete,

    /// <summary>Loading the hand-payment journal.</summary>
    HandPaysList,

    /// <summary>Recording a hand payment.</summary>
    HandPaysCreate,

    /// <summary>Deleting a hand payment.</summary>
    HandPaysDelete,

    /// <summary>Opening, renaming or closing a book.</summary>
    BooksManage,

    /// <summary>Loading the period income summary.</summary>
    SummaryView,
}

/// <summary>The period a statistics screen asks for.</summary>
public enum PeriodPreset
{
    /// <summary>The current local day.</summary>
    Today,

    /// <summary>The current week.</summary>
    Week,

    /// <summary>The current calendar month.</summary>
    Month,

    /// <summary>The previous calendar month.</summary>
    LastMonth,

    /// <summary>The current calendar year.</summary>
    Year,

    /// <summary>A caller-supplied range.</summary>
    Custom,
}
