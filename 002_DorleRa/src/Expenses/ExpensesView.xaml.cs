/*
 * A WPF control that records expenses and lists them through an API client built from the app
 * settings' base URL and the session's access token. On load it fills the category list and then
 * the expense grid. Posting checks the form, sends a one-line expense, clears the form and reloads
 * the grid. Edits to the form set an unsaved-changes flag that is ignored while the code itself
 * fills or resets controls. Errors and results appear in a status banner, with text looked up from
 * application resources.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using GarviLio.Pro.Core;
using GarviLio.Pro.Core.Auth;
using GarviLio.Pro.Core.Expenses;
using GarviLio.Pro.Core.Shared;
using DorleRa.Shared.Grids;
using DorleRa.Shared.UnsavedChanges;
using DorleRa.Shared.UserFeedback;

namespace DorleRa.Expenses;

public partial class ExpensesView : UserControl, IHasUnsavedChanges
{
    private readonly ExpensesApiClient _api;
    /// <summary>
    /// True while the code itself changes controls, so MarkChanged ignores those change events.
    /// </summary>
    private bool _isApplying;
    private bool _hasUnsavedChanges;

    public ExpensesView(AuthSession session)
    {
        InitializeComponent();
        _api=new ExpensesApiClient(AppSettings.Load().Api.BaseUrl,session.AccessToken);
        Categories=new ObservableCollection<ExpenseCategoryItem>();
        Expenses=new ObservableCollection<ExpenseListItem>();
        // The list filter starts at 30 days before today and runs through today.
        VoucherDatePicker.SelectedDate=DateTime.Today;FromDatePicker.SelectedDate=DateTime.Today.AddDays(-30);ToDatePicker.SelectedDate=DateTime.Today;
        PaymentMethodBox.SelectedIndex=0;TaxRateBox.Text="0";
        // Handlers are attached only after the defaults above are set, so those initial values do
        // not count as unsaved edits.
        TrackFormChanges();
        Loaded+=async(_,_)=>await LoadAsync();
    }

    public bool HasUnsavedChanges=>_hasUnsavedChanges;
    public ObservableCollection<ExpenseCategoryItem> Categories{get;}
    public ObservableCollection<ExpenseListItem> Expenses{get;}

    private async Task LoadAsync()
    {
        _isApplying=true;
        // Runs under _isApplying so that auto-selecting the first category does not mark the form
        // as changed.
        try{Categories.Clear();foreach(var c in await _api.GetCategoriesAsync())Categories.Add(c);CategoryBox.ItemsSource=Categories;if(Categories.Count>0&&CategoryBox.SelectedIndex<0)CategoryBox.SelectedIndex=0;await LoadExpensesAsync();FeedbackHost.Clear(StatusBanner);}
        catch{FeedbackHost.Show(StatusBanner,AppMessageKind.Error,Text("Expenses.LoadFailed"));}finally{_isApplying=false;}
    }

    private async Task LoadExpensesAsync()
    {
        var from=FromDatePicker.SelectedDate;var to=ToDatePicker.SelectedDate;var search=SearchBox.Text;
        // If the paged grid load returns true, the method stops here. Otherwise it falls back to
        // fetching the whole filtered list into Expenses.
        if(await GridReadBinding.LoadAsync(ExpensesGrid,(q,ct)=>_api.ListPageAsync(from,to,search,q,ct),null,e=>FeedbackHost.Show(StatusBanner,AppMessageKind.Error,global::DorleRa.Shared.UserFeedback.ApiErrorMapper.FromException(e,"Grid.LoadFailed")),null,null))return;
        var expenses=await _api.ListAsync(FromDatePicker.SelectedDate,ToDatePicker.SelectedDate,SearchBox.Text);
        Expenses.Clear();foreach(var e in expenses)Expenses.Add(e);
    }

    /// <summary>
    /// A failure keeps the current rows and only shows the load error.
    /// </summary>
    private async void RefreshButton_Click(object sender,RoutedEventArgs e){try{await LoadExpensesAsync();FeedbackHost.Clear(StatusBanner);}catch{FeedbackHost.Show(StatusBanner,AppMessageKind.Error,Text("Expenses.LoadFailed"));}
    }

    private async void PostButton_Click(object sender,RoutedEventArgs e)
    {
        // The amount must be above zero and the tax rate must be between 0 and 100, so 100 passes
        // and 100.5 fails. The payment method comes from the selected item's Tag string, and the
        // description must not be blank.
        if(CategoryBox.SelectedValue is not long categoryId||!UiNumberParser.TryReadNonNegativeDecimal(AmountBox.Text,out var amount)||amount<=0||!UiNumberParser.TryReadNonNegativeDecimal(TaxRateBox.Text,out var taxRate)||taxRate>100||PaymentMethodBox.SelectedItem is not ComboBoxItem paymentItem||paymentItem.Tag is not string paymentMethod||string.IsNullOrWhiteSpace(DescriptionBox.Text)){FeedbackHost.Show(StatusBanner,AppMessageKind.Error,Text("Expenses.Invalid"));return;}
        // A blank beneficiary is sent as null. Each post gets a fresh 32-character hex Guid. The
        // unsaved flag is cleared only after the post and the reload both succeed.
        try{await _api.CreateAsync(new CreateExpenseRequest(VoucherDatePicker.SelectedDate.HasValue?new DateTimeOffset(VoucherDatePicker.SelectedDate.Value):null,Normalize(BeneficiaryBox.Text),paymentMethod,null,Guid.NewGuid().ToString("N"),new[]{new CreateExpenseLineRequest(categoryId,DescriptionBox.Text.Trim(),amount,taxRate,null)}));ClearForm();await LoadExpensesAsync();_hasUnsavedChanges=false;FeedbackHost.Show(StatusBanner,AppMessageKind.Success,Text("Expenses.Posted"));}catch{FeedbackHost.Show(StatusBanner,AppMessageKind.Error,Text("Expenses.PostFailed"));}
    }

    private async void CancelButton_Click(object sender,RoutedEventArgs e)
    {
        // Nothing happens unless a grid row is selected.
        if(ExpensesGrid.SelectedItem is not ExpenseListItem expense)return;
        try{await _api.CancelAsync(expense.Id);await LoadExpensesAsync();FeedbackHost.Show(StatusBanner,AppMessageKind.Success,Text("Expenses.Cancelled"));}catch{FeedbackHost.Show(StatusBanner,AppMessageKind.Error,Text("Expenses.CancelFailed"));}
    }

    /// <summary>
    /// The category selection is left as it was, so the next entry keeps the same category.
    /// </summary>
    private void ClearForm(){_isApplying=true;BeneficiaryBox.Text="";DescriptionBox.Text="";AmountBox.Text="";TaxRateBox.Text="0";PaymentMethodBox.SelectedIndex=0;VoucherDatePicker.SelectedDate=DateTime.Today;_isApplying=false;}
    private void TrackFormChanges(){VoucherDatePicker.SelectedDateChanged+=(_,_)=>MarkChanged();CategoryBox.SelectionChanged+=(_,_)=>MarkChanged();BeneficiaryBox.TextChanged+=(_,_)=>MarkChanged();DescriptionBox.TextChanged+=(_,_)=>MarkChanged();AmountBox.TextChanged+=(_,_)=>MarkChanged();TaxRateBox.TextChanged+=(_,_)=>MarkChanged();PaymentMethodBox.SelectionChanged+=(_,_)=>MarkChanged();}
    private void MarkChanged(){if(!_isApplying)_hasUnsavedChanges=true;}
    private static string? Normalize(string value)=>string.IsNullOrWhiteSpace(value)?null:value.Trim();
    /// <summary>
    /// If no string resource matches the key, the key itself is shown.
    /// </summary>
    private static string Text(string key)=>Application.Current.TryFindResource(key) as string ?? key;
}
