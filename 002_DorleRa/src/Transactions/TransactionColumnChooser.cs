/*
 * Lets the user show or hide columns of a transaction DataGrid and remembers the choice per scope
 * in a JSON file under LocalAppData. At construction, each column with a header is keyed by its
 * sort or binding path, and its starting visibility is kept as the default. Saved visibility is
 * applied once, on the first grid Loaded or Open. The file is rewritten through a temporary file
 * when the menu closes or the shared chooser calls back, and read or write failures show a warning
 * banner.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DorleRa.Shared.Grids;
using DorleRa.Shared.UserFeedback;
namespace DorleRa.Transactions; internal sealed class TransactionColumnChooser
{
 private readonly DataGrid _grid;
 private readonly FeedbackBanner _feedback;
 private readonly Dictionary<string,(DataGridColumn Column,Visibility DefaultVisibility)> _columns;
 private readonly string _path;
 private readonly SemaphoreSlim _saveGate=new(1,1);
 private Task? _restore;
 /// <summary>
 /// The file name is the SHA-256 hex of the scope, so any scope string gives a fixed-length name;
 /// two columns with the same key make ToDictionary throw.
 /// </summary>
 public TransactionColumnChooser(DataGrid grid,string scope,FeedbackBanner feedback){_grid=grid;_feedback=feedback;_columns=grid.Columns.Where(c=>c.Header!=null).ToDictionary(Key,c=>(c,c.Visibility));_path=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"DorleRa","transaction-columns",Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(scope)))+".json");grid.Loaded+=async(_,_)=>await RestoreOnceAsync();}
 public async void Open(FrameworkElement anchor)
 {
  await RestoreOnceAsync();
  await _grid.Dispatcher.InvokeAsync(()=>
  {
   // When ShowColumnChooser returns true, the local menu is not built, and SaveAsync is handed to
   // it as the change callback.
   if(ReadOnlyGridFactory.ShowColumnChooser(_grid,anchor,()=>_=SaveAsync()))return;
   var menu=CreateMenu();
   menu.PlacementTarget=anchor;menu.Placement=System.Windows.Controls.Primitives.PlacementMode.Bottom;menu.IsOpen=true;
  });
 }
 /// <summary>
 /// A click that would hide the last visible column checks the item again, so at least one column
 /// always stays visible.
 /// </summary>
 internal ContextMenu CreateMenu(){var menu=new ContextMenu{MinWidth=250,FlowDirection=_grid.FlowDirection};menu.Items.Add(new MenuItem{Header=Text("Choose"),IsEnabled=false});menu.Items.Add(new Separator());var choices=new List<(MenuItem,DataGridColumn)>();foreach(var (column,_)in _columns.Values.OrderBy(x=>x.Column.DisplayIndex)){var item=new MenuItem{Header=column.Header,IsCheckable=true,IsChecked=column.Visibility==Visibility.Visible,StaysOpenOnClick=true};item.Click+=(_,_)=>{if(!item.IsChecked&&_columns.Values.Count(x=>x.Column.Visibility==Visibility.Visible)<=1)item.IsChecked=true;column.Visibility=item.IsChecked?Visibility.Visible:Visibility.Collapsed;UpdateAvailability();};choices.Add((item,column));menu.Items.Add(item);}
 // Only the item of a sole visible column is disabled; with one visible column out of five, that
 // item is greyed while the four hidden ones stay enabled.
 void UpdateAvailability(){var visible=choices.Count(x=>x.Item2.Visibility==Visibility.Visible);foreach(var choice in choices)choice.Item1.IsEnabled=visible>1||choice.Item2.Visibility!=Visibility.Visible;}
 UpdateAvailability();menu.Items.Add(new Separator());var reset=new MenuItem{Header=Text("Default")};reset.Click+=(_,_)=>{foreach(var (column,defaultVisibility)in _columns.Values)column.Visibility=defaultVisibility;};menu.Items.Add(reset);menu.Closed+=async(_,_)=>await SaveAsync();return menu;}
 /// <summary>
 /// The first restore task is cached, so every later call awaits the same single read.
 /// </summary>
 private Task RestoreOnceAsync()=>_restore??=RestoreAsync();
 private async Task RestoreAsync()
 {
  try
  {
   if(!File.Exists(_path))return;
   var info=new FileInfo(_path);if(info.Length>16*1024)throw new InvalidDataException();
   var text=await File.ReadAllTextAsync(_path);
   var selected=JsonSerializer.Deserialize<Dictionary<string,bool>>(text);
   if(selected==null)return;
   // Saved values apply only if at least one column would end up visible, with keys missing from
   // the file counted at their defaults; those missing columns keep their current visibility.
   await _grid.Dispatcher.InvokeAsync(()=>{if(_columns.Any(c=>(selected.TryGetValue(c.Key,out var visible)?visible:c.Value.DefaultVisibility==Visibility.Visible)))foreach(var(key,(column,_))in _columns)if(selected.TryGetValue(key,out var visible))column.Visibility=visible?Visibility.Visible:Visibility.Collapsed;});
  }catch{await WarnAsync();}
 }
 private async Task SaveAsync()
 {
  // The snapshot is taken before waiting on the gate, so each save writes the visibility at the
  // moment it was requested, and the gate keeps writes to the shared temporary file one at a time.
  var selected=_columns.ToDictionary(x=>x.Key,x=>x.Value.Column.Visibility==Visibility.Visible);
  await _saveGate.WaitAsync();
  var temporary=_path+".tmp";
  try{Directory.CreateDirectory(Path.GetDirectoryName(_path)!);await File.WriteAllTextAsync(temporary,JsonSerializer.Serialize(selected));File.Move(temporary,_path,true);}
  catch{await WarnAsync();}
  finally{try{if(File.Exists(temporary))File.Delete(temporary);}catch(Exception ex)when(ex is IOException or UnauthorizedAccessException){}_saveGate.Release();}
 }
 private static string Key(DataGridColumn column)=>string.IsNullOrEmpty(column.SortMemberPath)?(column as DataGridBoundColumn)?.Binding is System.Windows.Data.Binding b?b.Path.Path:throw new InvalidOperationException("transaction_column_key_required"):column.SortMemberPath;
 private async Task WarnAsync()
 {
  await _feedback.Dispatcher.InvokeAsync(()=>FeedbackHost.Show(_feedback,AppMessageKind.Warning,Text("PreferenceFailed")));
 }
 private static string Text(string key)=>Application.Current.TryFindResource("Transactions.Columns."+key) as string??key;
}
