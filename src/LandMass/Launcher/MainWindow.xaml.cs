/*
 * Code-behind for the launcher's main window, with three pages (home, account, shop), sign-in and
 * registration, a cash shop and a button that starts the game client. Server calls go through
 * LauncherApi and are wrapped by WithActivity, which uses the shared busy flag to run one request
 * at a time and turns failures into status text. Signing in stores the token on the api and fills
 * profile, and a snapshot call then refreshes profile and orders. RenderProfile and RenderShop
 * rebuild the visible state from the catalog, profile and orders fields, so each change to them is
 * followed by a render.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace LandMass.Launcher
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Culture used by Coins and Price, so amounts use dot thousands separators and comma
        /// decimals.
        /// </summary>
        private static readonly CultureInfo Brazilian = CultureInfo.GetCultureInfo("pt-BR");
        private readonly LauncherApi api = new LauncherApi();
        /// <summary>
        /// Null while signed out; RenderProfile, RenderShop and BeginCheckout branch on this.
        /// </summary>
        private PlayerProfile profile;
        private StoreCatalog catalog;
        /// <summary>
        /// Starts as an empty array and is reset to one instead of null, so RenderShop can always
        /// read Length and iterate.
        /// </summary>
        private Order[] orders = new Order[0];
        /// <summary>
        /// busy is true while a WithActivity call runs; goToStore records that sign-in began from
        /// the shop, so FinishLogin can return to it.
        /// </summary>
        private bool busy, goToStore;

        public MainWindow()
        {
            InitializeComponent();
            Navigate(HomePage, HomeNav);
            SetRegistrationMode(false);
            RenderProfile();
            RenderShop();
            // The first catalog load runs once the window is shown, with showFeedback false, so a
            // failure only changes the server status line.
            Loaded += async delegate { await LoadStore(false); };
        }

        private Brush Theme(string key) { return (Brush)FindResource(key); }

        private void Navigate(Panel page, Button target)
        {
            // Exactly one page stays visible and the others collapse, so they take no space in the
            // shared scroll area.
            foreach (StackPanel candidate in new[] { HomePage, AccountPage, ShopPage })
                candidate.Visibility = candidate == page ? Visibility.Visible : Visibility.Collapsed;
            foreach (Button nav in new[] { HomeNav, AccountNav, ShopNav })
            {
                nav.Background = nav == target ? Theme("Surface") : Brushes.Transparent;
                nav.BorderBrush = nav == target ? Theme("Line") : Brushes.Transparent;
            }
            PageScroll.ScrollToTop();
        }

        private void ShowHome(object sender, RoutedEventArgs e) { Navigate(HomePage, HomeNav); }
        private void ShowAccount(object sender, RoutedEventArgs e)
        {
            // Only the shop's sign-in button sets this; any other route to the account page clears
            // it.
            goToStore = sender == ShopSignIn;
            Navigate(AccountPage, AccountNav);
            if (profile == null) LoginUser.Focus();
        }
        private async void ShowShop(object sender, RoutedEventArgs e)
        {
            Navigate(ShopPage, ShopNav);
            await LoadStore(true);
        }
        private void ShowLogin(object sender, RoutedEventArgs e) { SetRegistrationMode(false); }
        private void ShowRegistration(object sender, RoutedEventArgs e) { SetRegistrationMode(true); }

        private void SetRegistrationMode(bool register)
        {
            RegisterFields.Visibility = register ? Visibility.Visible : Visibility.Collapsed;
            LoginFields.Visibility = register ? Visibility.Collapsed : Visibility.Visible;
            // Passing typeof(Button) finds the implicit default button style, so the active tab
            // gets "Primary" and the other goes back to the plain style.
            LoginTab.Style = (Style)FindResource(register ? typeof(Button) : "Primary");
            RegisterTab.Style = (Style)FindResource(register ? "Primary" : typeof(Button));
            // Clears the password of the form being hidden, so a typed password does not stay in a
            // collapsed field.
            if (register) { LoginPassword.Clear(); }
            else { RegisterPassword.Clear(); PasswordConfirm.Clear(); }
        }

        private void SetFeedback(string message, bool warning = false)
        {
            StatusLine.Text = message;
            StatusLine.Foreground = warning ? Theme("Accent") : Theme("Ink");
            FormNotice.Text = message;
            FormNotice.Foreground = StatusLine.Foreground;
            // The form notice collapses on an empty message, so SetFeedback("") also hides it.
            FormNotice.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
        }

        private void Connected()
        {
            ServerStatus.Text = "●  Serviços online";
            ServerStatus.Foreground = new SolidColorBrush(Color.FromRgb(141, 205, 153));
        }

        private void RenderProfile()
        {
            bool connected = profile != null;
            AccountGuest.Visibility = connected ? Visibility.Collapsed : Visibility.Visible;
            AccountDetails.Visibility = connected ? Visibility.Visible : Visibility.Collapsed;
            ShopSignIn.Visibility = connected ? Visibility.Collapsed : Visibility.Visible;
            SidebarIdentity.Text = connected ? profile.nickname : "Visitante";
            SidebarCash.Text = connected ? Coins(profile.cash) : "Entre para ver o saldo";
            ShopBalance.Text = connected ? Coins(profile.cash) : "Saldo • entre na conta";
            if (!connected) return;
            ProfileNickname.Text = profile.nickname;
            ProfileUsername.Text = "@" + profile.username;
            // Joins only the non-empty values, e.g. a name and an email give "name • email", and
            // only an email gives just the email.
            string contact = string.Join(" • ", Array.FindAll(new[] { profile.full_name, profile.email },
                delegate(string value) { return !string.IsNullOrEmpty(value); }));
            ProfileContact.Text = contact;
            ProfileContact.Visibility = string.IsNullOrEmpty(contact) ? Visibility.Collapsed : Visibility.Visible;
        }

        private async Task LoadStore(bool showFeedback)
        {
            // Skips the refresh while another request runs; WithActivity checks the flag again
            // itself.
            if (busy) return;
            await WithActivity(async delegate
            {
                catalog = await api.Send<StoreCatalog>("catalog", null, false);
                // Orders need the session token, so they are fetched only when signed in.
                if (profile != null) await LoadSnapshot();
                RenderShop();
                if (showFeedback) SetFeedback("");
            }, showFeedback);
        }

        private async Task LoadSnapshot()
        {
            // Replaces both profile and orders from the server, which keeps the cash balance
            // current after purchases.
            StoreSnapshot snapshot = await api.Send<StoreSnapshot>("orders", null, true);
            profile = snapshot.profile;
            orders = snapshot.orders;
            RenderProfile();
        }

        private async Task WithActivity(Func<Task> action, bool showError = true)
        {
            if (busy) return;
            // Set before any await, so a second click during the request returns early at the
            // check above.
            busy = true;
            LoginButton.IsEnabled = RegisterButton.IsEnabled = RefreshButton.IsEnabled = false;
            PackGrid.IsEnabled = History.IsEnabled = AccountDetails.IsEnabled = false;
            // Connected runs only after the action succeeds, so a failed call never shows the
            // services as online.
            try { await action(); Connected(); }
            catch (ApiError error)
            {
                // A 401 while signed in means the session is no longer accepted, so local sign-in
                // state is dropped.
                if (error.Status == 401 && profile != null) ResetSession();
                if (showError) SetFeedback(error.Message, true);
                else ServerStatus.Text = "●  Serviços indisponíveis";
            }
            catch (Exception error) when (error is HttpRequestException || error is TaskCanceledException
                                          || error is InvalidOperationException)
            {
                ServerStatus.Text = "●  Sem conexão com os serviços";
                ServerStatus.Foreground = Theme("Muted");
                if (showError) SetFeedback("Confira sua conexão e tente novamente.", true);
            }
            finally
            {
                // Runs on both success and failure, so the controls disabled above are always
                // enabled again.
                busy = false;
                LoginButton.IsEnabled = RegisterButton.IsEnabled = RefreshButton.IsEnabled = true;
                PackGrid.IsEnabled = History.IsEnabled = AccountDetails.IsEnabled = true;
            }
        }

        private void Login(object sender, RoutedEventArgs e) { BeginLogin(); }
        private void LoginPasswordKey(object sender, KeyEventArgs e)
        {
            // Enter in the password box submits the form, and Handled stops other handlers from
            // acting on the key.
            if (e.Key != Key.Return) return;
            e.Handled = true;
            BeginLogin();
        }

        private async void BeginLogin()
        {
            // Usernames are trimmed and lowercased before sending, matching the lowercase pattern
            // required at registration.
            string username = LoginUser.Text.Trim().ToLowerInvariant();
            string password = LoginPassword.Password;
            if (username.Length == 0 || password.Length == 0)
            {
                SetFeedback("Informe o usuário e a senha da conta.", true);
                return;
            }
            await WithActivity(async delegate
            {
                LoginResult login = await api.Send<LoginResult>("login",
                    new { username, password }, false);
                AcceptLogin(login);
                // The password box is cleared only after a successful login, so a failed attempt
                // keeps it for a retry.
                LoginPassword.Clear();
                await FinishLogin();
            });
        }

        private async void Register(object sender, RoutedEventArgs e)
        {
            string fullName = FullName.Text.Trim();
            string email = Email.Text.Trim();
            string emailConfirmation = EmailConfirm.Text.Trim();
            string username = RegisterUser.Text.Trim().ToLowerInvariant();
            string nickname = Nickname.Text.Trim();
            string password = RegisterPassword.Password;
            string confirmation = PasswordConfirm.Password;
            string validationError = null;
            // Checks run in order and only the first failure is shown; e.g. a full name of "Ana"
            // fails because it has one word, even though it has three characters.
            if (fullName.Length < 3
                || fullName.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Length < 2)
                validationError = "Informe nome e sobrenome.";
            else if (!Regex.IsMatch(email, @"^[^\s@]+@[^\s@]+\.[^\s@]+$"))
                validationError = "Informe um e-mail válido.";
            else if (!string.Equals(email, emailConfirmation, StringComparison.OrdinalIgnoreCase))
                validationError = "Os e-mails informados precisam ser iguais.";
            else if (!Regex.IsMatch(username, @"^[a-z0-9_]{1,12}$") || nickname.Length == 0)
                validationError = "Confira o usuário e o apelido.";
            else if (password.Length < 10)
                validationError = "Use uma senha com pelo menos 10 caracteres.";
            else if (!string.Equals(password, confirmation, StringComparison.Ordinal))
                validationError = "As senhas informadas precisam ser iguais.";
            if (validationError != null)
            {
                SetFeedback(validationError, true);
                return;
            }
            await WithActivity(async delegate
            {
                // Both confirmation fields are sent as well, even though they have already been
                // compared here.
                LoginResult login = await api.Send<LoginResult>("register", new
                {
                    full_name = fullName, email = email, email_confirmation = emailConfirmation,
                    username, nickname, password, password_confirmation = confirmation
                }, false);
                AcceptLogin(login);
                FullName.Clear(); Email.Clear(); EmailConfirm.Clear(); RegisterUser.Clear(); Nickname.Clear();
                SetRegistrationMode(false);
                await FinishLogin();
                // Set after FinishLogin, so this message replaces the "Conta conectada." set
                // there.
                SetFeedback("Conta criada com o kit inicial. Você já pode jogar.");
            });
        }

        private void AcceptLogin(LoginResult login)
        {
            // Setting the token first lets later calls with the authenticated flag set, such as
            // the snapshot in FinishLogin, carry the session.
            api.Token = login.token;
            profile = login.profile;
            RenderProfile();
        }

        private async Task FinishLogin()
        {
            // Returns to the shop when sign-in started from it, and clears the flag so it applies
            // once.
            if (goToStore) { goToStore = false; Navigate(ShopPage, ShopNav); }
            SetFeedback("Conta conectada.");
            await LoadSnapshot();
            RenderShop();
        }

        private async void Logout(object sender, RoutedEventArgs e)
        {
            // A logout during another request is ignored, and the session stays signed in.
            if (busy) return;
            // Errors are not shown, and the finally block signs out locally even when the server
            // call fails.
            try { await WithActivity(delegate { return api.Send<object>("logout", new { }, true); }, false); }
            finally { ResetSession(); SetFeedback("Sessão encerrada."); }
        }

        private void ResetSession()
        {
            api.Token = null;
            profile = null;
            orders = new Order[0];
            RenderProfile();
            RenderShop();
        }

        private async void Refresh(object sender, RoutedEventArgs e) { await LoadStore(true); }

        private static string Coins(int amount)
        {
            // Whole-number format with separators, e.g. 12500 becomes "12.500 Cash".
            return amount.ToString("N0", Brazilian) + " Cash";
        }

        private static string Price(int cents)
        {
            // Decimal division keeps the cents, e.g. 1990 becomes 19.90 and is shown in reais with
            // a comma decimal.
            return (cents / 100m).ToString("C", Brazilian);
        }

        private void RenderShop()
        {
            PackGrid.Children.Clear();
            History.Children.Clear();
            // The first matching case wins: no catalog, then a disabled store, then signed out,
            // then the normal payment hint.
            ShopNotice.Text = catalog == null ? "Atualize para carregar os pacotes."
                : !catalog.enabled ? "Recargas ainda indisponíveis. Os pacotes abaixo são de demonstração."
                  : profile == null ? "Entre na sua conta para escolher um pacote."
                    : "O pagamento abre no Mercado Pago. Volte aqui para acompanhar o saldo.";
            if (catalog != null)
                foreach (CashPack pack in catalog.packs) AddPackCard(pack);
            // The placeholder text depends on sign-in state, since orders stays empty while signed
            // out.
            if (orders.Length == 0)
                History.Children.Add(new TextBlock { Text = profile == null ? "Entre para consultar suas recargas."
                    : "Você ainda não tem recargas.", Foreground = Theme("Muted") });
            foreach (Order order in orders) AddOrderRow(order);
        }

        private void AddPackCard(CashPack pack)
        {
            StackPanel content = new StackPanel();
            content.Children.Add(new TextBlock { Text = "✦", Foreground = Theme("Accent"), FontSize = 22,
                Margin = new Thickness(0, 0, 0, 8) });
            content.Children.Add(new TextBlock { Text = Coins(pack.cash), FontFamily = new FontFamily("Bahnschrift"),
                FontSize = 25, FontWeight = FontWeights.SemiBold });
            content.Children.Add(new TextBlock { Text = Price(pack.price_cents), Foreground = Theme("Muted"),
                FontSize = 17, Margin = new Thickness(0, 4, 0, 15) });
            Button button = new Button { Content = "Recarregar", Style = (Style)FindResource("Primary"),
                IsEnabled = catalog.enabled, MinHeight = 38 };
            // Signed-out clicks are sent to the account page by BeginCheckout rather than disabled
            // here.
            button.Click += async delegate { await BeginCheckout(pack); };
            content.Children.Add(button);
            PackGrid.Children.Add(new Border { Background = Theme("Surface"), BorderBrush = Theme("Line"),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(16), Margin = new Thickness(0, 0, 9, 7), Child = content });
        }

        private void AddOrderRow(Order order)
        {
            DockPanel row = new DockPanel { Margin = new Thickness(0, 5, 0, 5) };
            // Only pending orders that have a checkout address get a button to resume payment.
            if (order.status == "pending" && !string.IsNullOrEmpty(order.checkout_url))
            {
                Button resume = new Button { Content = "Continuar pagamento", MinHeight = 32 };
                resume.Click += delegate { OpenCheckout(order.checkout_url); };
                // The button is added first and docked right, so the text block added last fills
                // the remaining width.
                DockPanel.SetDock(resume, Dock.Right);
                row.Children.Add(resume);
            }
            row.Children.Add(new TextBlock { Text = Coins(order.cash) + "   ·   " + Price(order.price_cents) + "   ·   "
                + StatusText(order.status), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap });
            History.Children.Add(row);
        }

        private static string StatusText(string status)
        {
            switch (status)
            {
                case "credited": return "Creditado";
                case "canceled": return "Cancelado";
                case "failed": return "Recusado";
                case "refunded": return "Estornado";
                case "review": return "Em análise";
                // "pending" and any status not listed here both show as waiting for payment.
                default: return "Aguardando pagamento";
            }
        }

        private async Task BeginCheckout(CashPack pack)
        {
            // Passing ShopSignIn as sender sets goToStore, so a successful sign-in comes back to
            // the shop.
            if (profile == null) { ShowAccount(ShopSignIn, null); return; }
            await WithActivity(async delegate
            {
                Order checkout = await api.Send<Order>("orders", new { pack_id = pack.id }, true);
                // If the returned address is rejected, the order still exists, and the snapshot
                // below shows it as pending.
                OpenCheckout(checkout.checkout_url);
                await LoadSnapshot();
                RenderShop();
            });
        }

        private void OpenCheckout(string url)
        {
            Uri checkout;
            // Accepts only absolute https addresses on the default port, with no user info, whose
            // host is the payment domain or one of its subdomains; e.g. a non-default port or a
            // host that merely ends in the domain text without a dot is rejected.
            if (Uri.TryCreate(url, UriKind.Absolute, out checkout) && checkout.Scheme == Uri.UriSchemeHttps
                && checkout.IsDefaultPort && checkout.UserInfo.Length == 0 && (checkout.Host == "mercadopago.com.br"
                || checkout.Host.EndsWith(".mercadopago.com.br", StringComparison.Ordinal)))
            {
                OpenBrowser(checkout.AbsoluteUri);
                SetFeedback("Checkout aberto. Use Atualizar para acompanhar o pagamento.");
            }
            else SetFeedback("O endereço do checkout não está disponível.", true);
        }

        private void OpenWebsite(object sender, RoutedEventArgs e) { OpenBrowser(LauncherApi.Website); }
        private void OpenBrowser(string url)
        {
            // UseShellExecute hands the address to the system's default handler, which opens the
            // browser.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (System.ComponentModel.Win32Exception)
            { SetFeedback("O navegador padrão não pôde ser aberto.", true); }
        }

        private void Play(object sender, RoutedEventArgs e)
        {
            // The client is expected in a "system" folder next to the launcher's own executable.
            string clientRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "system");
            string executable = Path.Combine(clientRoot, "LandMass.exe");
            if (!File.Exists(executable))
            {
                SetFeedback("Mantenha o launcher ao lado da pasta system do cliente extraído.", true);
                return;
            }
            try
            {
                string config = Path.Combine(clientRoot, "LandMass.ini");
                // Hands the client's ini path and the ultra-quality checkbox state to
                // VideoProfile.Apply before the client starts; IO errors from it are caught below.
                VideoProfile.Apply(config, UltraQuality.IsChecked == true);
                Process.Start(new ProcessStartInfo(executable,
                    "login_num=DEVELOPERGUID?version=1245776779?login_server=203.0.113.10:7313")
                { WorkingDirectory = clientRoot, UseShellExecute = false });
                SetFeedback("Jogo iniciado. Use a sua conta na tela de login do jogo.");
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException
                                          || error is System.ComponentModel.Win32Exception)
            { SetFeedback("Não foi possível abrir o jogo. Confira os arquivos e a permissão da pasta.", true); }
        }

        private void MinimizeWindow(object sender, RoutedEventArgs e) { WindowState = WindowState.Minimized; }
        /// <summary>
        /// Toggles between maximized and normal, so a second click restores the window.
        /// </summary>
        private void MaximizeWindow(object sender, RoutedEventArgs e) { WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized; }
        private void CloseWindow(object sender, RoutedEventArgs e) { Close(); }
    }
}
