using System.Windows.Controls;
using System.Windows.Data;

namespace BeldeRia.App.Views;

public partial class ReportsView : UserControl
{
    public ReportsView()
    {
        InitializeComponent();
    }

    // تقارير مستعلم يرجّع أى جدول/صيغة: أعمدة تُولَّد من أسماء الأعمدة الفعلية،
    // والقيم الرقمية مُهيّأة بفواصل الآلاف.
    private void OnAutoGeneratingColumn(object sender,
        System.Windows.Controls.DataGridAutoGeneratingColumnEventArgs e)
    {
        if (e.Column is DataGridTextColumn c)
        {
            // The indexer binding "[name]" reads each cell by column name, so any query result
            // shape can be shown.
            var b = new Binding("[" + e.PropertyName + "]");
            // Only decimal columns get thousands grouping and up to three decimals. For example,
            // 1234.5 shows as 1,234.5.
            if (e.PropertyType == typeof(decimal)) b.StringFormat = "#,0.###";
            c.Binding = b;
        }
        e.Column.Header = e.PropertyName;
        e.Column.MinWidth = 70;
    }
}
