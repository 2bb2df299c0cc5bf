/*
 * Collects a new site's details, sends them through Api.CreateSite, and on success hides the form
 * and shows the returned token with a sample curl ingest command. Created tells the opener whether
 * a site was made.
 */
using System.Windows;
using System.Windows.Controls;

namespace LanteZa;

public partial class AddSiteWindow : Window
{
    public bool Created;

    public AddSiteWindow() => InitializeComponent();

    private async void Create_Click(object sender, RoutedEventArgs e)
    {
        Err.Text = "";
        var name = NameTx.Text.Trim();
        if (name.Length == 0) { Err.Text = "Site name is required."; return; }
        // The button stays disabled during the call so it can't be clicked twice; only the failure
        // branch turns it back on.
        CreateBtn.IsEnabled = false; CreateBtn.Content = "Creating…";

        // Empty or unparsable capacity fields leave dc and bess at 0 instead of stopping the
        // submission.
        double.TryParse(DcTx.Text, out var dc);
        double.TryParse(BessTx.Text, out var bess);
        var kind = (KindBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Solar + BESS";

        var resp = await Api.CreateSite(new { name, location = LocTx.Text.Trim(), kind, dc_mw = dc, bess_mwh = bess });
        if (resp is not null && resp.ok)
        {
            Created = true;
            TokTx.Text = resp.token;
            // Only the URL and token come from the response; the sample readings are fixed.
            CurlTx.Text = $"curl -X POST {resp.ingest_url} -H \"Content-Type: application/json\" -d " +
                          $"'{{\"token\":\"{resp.token}\",\"ac_kw\":1200,\"load_kw\":800,\"soc\":72,\"batt_temp\":31,\"soh\":97,\"pr\":0.8}}'";
            FormPanel.Visibility = Visibility.Collapsed;
            DonePanel.Visibility = Visibility.Visible;
        }
        else
        {
            Err.Text = "Could not create site — please try again.";
            CreateBtn.IsEnabled = true; CreateBtn.Content = "Create site";
        }
    }

    private void Done_Click(object sender, RoutedEventArgs e) => Close();
}
