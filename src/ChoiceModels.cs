/*
 * Immutable choice records whose ToString returns their display name, so a control that shows an
 * item's ToString shows that name, plus event arguments that carry a target sales page.
 */
using System; using System.Collections.ObjectModel; using System.ComponentModel; using System.Runtime.CompilerServices; using System.Windows.Input; using System.Windows.Controls; using System.Data; using Microsoft.Data.Sqlite; using ClosedXML.Excel;
namespace RetailManager.Desktop;
public sealed record LanguageChoice(string Code,string Name){ public override string ToString()=>Name; }
public sealed record ProductFilterChoice(ProductFilter Value,string Name){ public override string ToString()=>Name; }
public sealed record SalesCategoryFilter(string Id,string DisplayName,System.Windows.Media.Geometry Icon){ public override string ToString()=>DisplayName; }
public sealed record ReportMonthChoice(int Value,string Name){ public override string ToString()=>Name; }
/// <summary>
/// Continue starts false and is settable, so a handler can set it for the code that raised the
/// event to read.
/// </summary>
public sealed class SalesNavigationRequestEventArgs(int targetPage):EventArgs{ public int TargetPage{get;}=targetPage; public bool Continue{get;set;}};
