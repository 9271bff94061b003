using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
namespace RetailManager.Desktop { public sealed class BackupDateConverter:IValueConverter{public object Convert(object value,Type targetType,object parameter,System.Globalization.CultureInfo culture){if(value is not DateTime date)return "—";var language=(System.Windows.Application.Current?.MainWindow?.DataContext as MainViewModel)?.Settings.Language??"en";return date.ToString(language=="ar"?"dd MMMM yyyy — HH:mm":language=="ru"?"d MMMM yyyy — HH:mm":"MMM d, yyyy — h:mm tt",System.Globalization.CultureInfo.GetCultureInfo(language=="ar"?"ar":language=="ru"?"ru-RU":"en-US"));}public object ConvertBack(object value,Type targetType,object parameter,System.Globalization.CultureInfo culture)=>Binding.DoNothing;} }
