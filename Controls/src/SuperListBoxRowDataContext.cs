/*
 * Pairs a row id with that row's data context as one immutable value.
 */
using System.Windows;
using System.Windows.Controls.Primitives;

namespace Controls;

/// <summary>
/// Being a record struct, two instances are equal when both rowId and dataContext are equal.
/// </summary>
public readonly record struct SuperListBoxRowDataContext(int rowId, object dataContext);
