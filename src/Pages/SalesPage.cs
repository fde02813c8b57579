/*
 * A WPF point-of-sale page that lists products, keeps a product edit form, records sales and shows
 * one day's sales with their total. The `_product` field links these parts: selecting a row fills
 * it, starting a new product clears it, saving uses its Id, and selling starts from it. A sale
 * reads the product again from the database before selling, then reloads both lists and refreshes
 * the product card. It also warns when the remaining stock reaches the low-stock setting.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ValtaLin.Data;
using ValtaLin.Services;

namespace ValtaLin.Pages;

/// <summary>Point of Sale — بيع الأصناف ومتابعة المخزن ومبيعات اليوم.</summary>
public partial class SalesPage : UserControl, IPage
{
    public SalesPage()
    {
        InitializeComponent();
        Day.SelectedDate = DateTime.Today;
        // The delete buttons are shown only when `Auth.IsAdmin` is true, and this is checked once,
        // when the page is built.
        BtnDelProduct.Visibility = BtnDelSale.Visibility = Auth.IsAdmin ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Holds the currently selected product. A null value means the form describes a new product,
    /// so saving passes Id 0.
    /// </summary>
    Product? _product;

    public void OnShow(object? arg)
    {
        LoadProducts();
        LoadSales();
    }

    void LoadProducts() => Products.ItemsSource = Db.Products();

    void LoadSales()
    {
        // With no date picked it falls back to today, and passing the same date twice asks for a
        // single day's sales.
        var date = Day.SelectedDate ?? DateTime.Today;
        var rows = Db.SalesBetween(date, date);
        Sales.ItemsSource = rows;
        TodayTotal.Text = $"{rows.Sum(x => x.Total):N0} جنيه";
    }

    void Day_Changed(object s, SelectionChangedEventArgs e)
    {
        // Skips changes raised before the page has loaded, such as setting the date in the
        // constructor.
        if (IsLoaded) LoadSales();
    }

    void Products_SelectionChanged(object s, SelectionChangedEventArgs e)
    {
        // A null selection is ignored, for example when `NewProduct_Click` clears the grid
        // selection.
        if (Products.SelectedItem is not Product p) return;
        _product = p;
        SellProduct.Text = $"{p.Name} — {p.Price:N0} جنيه (متاح {p.Stock})";
        EditTitle.Text = "تعديل: " + p.Name;
        PName.Text = p.Name;
        // The "0.##" format drops trailing zeros, so 12.50 shows as "12.5".
        PPrice.Text = p.Price.ToString("0.##");
        PCost.Text = p.Cost.ToString("0.##");
        PStock.Text = p.Stock.ToString();
        Qty.Text = "1";
    }

    void NewProduct_Click(object s, RoutedEventArgs e)
    {
        _product = null;
        Products.SelectedItem = null;
        EditTitle.Text = "صنف جديد";
        SellProduct.Text = "اختار صنف من الجدول";
        PName.Clear(); PPrice.Text = PCost.Text = PStock.Text = "0";
        PName.Focus();
    }

    void SaveProduct_Click(object s, RoutedEventArgs e)
    {
        if (PName.Text.Trim().Length == 0) { Ui.Info("اكتب اسم الصنف"); return; }
        // The stock value from `Ui.Num` is cast to int, which drops any fraction.
        Db.SaveProduct(new Product(_product?.Id ?? 0, PName.Text.Trim(), Ui.Num(PPrice.Text), Ui.Num(PCost.Text), (int)Ui.Num(PStock.Text)));
        LoadProducts();
        // Resetting the form afterwards keeps the next save from overwriting the same product.
        NewProduct_Click(s, e);
    }

    void DeleteProduct_Click(object s, RoutedEventArgs e)
    {
        if (Products.SelectedItem is not Product p) return;
        if (!Ui.Confirm("حذف صنف " + p.Name + "؟ (المبيعات القديمة هتفضل في التقارير)")) return;
        Db.DeleteProduct(p.Id);
        LoadProducts();
        NewProduct_Click(s, e);
    }

    void Sell_Click(object s, RoutedEventArgs e)
    {
        if (_product == null) { Ui.Info("اختار صنف الأول"); return; }
        var qty = (int)Ui.Num(Qty.Text);
        if (qty <= 0) { Ui.Info("الكمية غلط"); return; }

        // Rereads the product so the stock check uses current data rather than the cached card. If
        // the product is gone, it returns without a message.
        var fresh = Db.Products().FirstOrDefault(p => p.Id == _product.Id);
        if (fresh == null) return;
        // Low stock only asks for confirmation, so a sale larger than the stock can still go
        // through.
        if (fresh.Stock < qty && !Ui.Confirm($"المخزن فيه {fresh.Stock} بس. تكمل البيع؟")) return;

        long? memberId = null;
        // The buyer code is optional, but a non-empty code that matches no member cancels the
        // sale.
        if (BuyerCode.Text.Trim().Length > 0)
        {
            var m = Db.GetMemberByCode(BuyerCode.Text);
            if (m == null) { Ui.Info("كود المشترك مش موجود"); return; }
            memberId = m.Id;
        }

        Db.Sell(fresh, qty, memberId);
        BuyerCode.Clear();
        Qty.Text = "1";
        // Moves the date to today so the new sale shows in the list.
        Day.SelectedDate = DateTime.Today;
        LoadProducts();
        LoadSales();
        // refresh the selected product card so remaining stock is accurate
        var p2 = Db.Products().First(p => p.Id == fresh.Id);
        _product = p2;
        SellProduct.Text = $"{p2.Name} — {p2.Price:N0} جنيه (متاح {p2.Stock})";
        // Compares against the "lowStock" setting, which defaults to 5, so stock of 5 triggers the
        // warning and stock of 6 does not.
        if (p2.Stock <= int.Parse(Db.Setting("lowStock", "5")))
            Ui.Info($"تنبيه: مخزن {p2.Name} قرب يخلص ({p2.Stock})");
    }

    void DeleteSale_Click(object s, RoutedEventArgs e)
    {
        if (Sales.SelectedItem is not SaleRow x) return;
        if (!Ui.Confirm("إلغاء بيع " + x.Product + "؟ الكمية هترجع للمخزن.")) return;
        // Both lists are reloaded because cancelling a sale changes product stock as well as the
        // day's sales.
        Db.DeleteSale(x.Id);
        LoadProducts();
        LoadSales();
    }
}
