/*
 * Runs LauncherApi against a StoreService started in this process and checks the replies and the
 * ApiError status and message on refusals. The static constructor starts one service for the class
 * on the port taken from LauncherApi.Website, so all tests share its in-memory accounts and
 * sessions for the whole run.
 */
using System;
using System.Threading.Tasks;
using LandMass.Server;
using Xunit;

namespace LandMass.Launcher.Tests;

// The account and shop jobs as MainWindow runs them through LauncherApi, against the stand-in service.
public class LauncherApiTests
{
    static LauncherApiTests() { new StoreService().Start(new Uri(LauncherApi.Website).Port); }

    private readonly LauncherApi api = new LauncherApi();

    [Fact]
    public async Task CatalogLoadsItsPacks()
    {
        StoreCatalog catalog = await api.Send<StoreCatalog>("catalog", null, false);

        Assert.True(catalog.enabled);
        Assert.Equal(3, catalog.packs.Length);
        Assert.All(catalog.packs, pack => Assert.True(pack.id.Length > 0 && pack.cash > 0 && pack.price_cents > 0));
    }

    [Fact]
    public async Task AccountAndShopFlow()
    {
        LoginResult registered = await api.Send<LoginResult>("register", new
        {
            full_name = "Ana Lima", email = "ana@example.com", email_confirmation = "ana@example.com",
            username = "ana_lima", nickname = "Aninha", password = "senha-segura", password_confirmation = "senha-segura"
        }, false);
        Assert.NotEmpty(registered.token);
        Assert.Equal("ana_lima", registered.profile.username);
        Assert.Equal("Aninha", registered.profile.nickname);
        Assert.Equal("Ana Lima", registered.profile.full_name);
        Assert.Equal("ana@example.com", registered.profile.email);

        ApiError refused = await Assert.ThrowsAsync<ApiError>(() =>
            api.Send<LoginResult>("login", new { username = "ana_lima", password = "errada" }, false));
        Assert.Equal(401, refused.Status);
        Assert.Equal("Usuário ou senha incorretos.", refused.Message);

        LoginResult login = await api.Send<LoginResult>("login", new { username = "ana_lima", password = "senha-segura" }, false);
        Assert.NotEmpty(login.token);
        api.Token = login.token;

        StoreSnapshot snapshot = await api.Send<StoreSnapshot>("orders", null, true);
        Assert.Equal("ana_lima", snapshot.profile.username);
        Assert.Empty(snapshot.orders);

        CashPack pack = (await api.Send<StoreCatalog>("catalog", null, false)).packs[1];
        Order order = await api.Send<Order>("orders", new { pack_id = pack.id }, true);
        Assert.Equal("pending", order.status);
        Assert.Equal(pack.cash, order.cash);
        Assert.Equal(pack.price_cents, order.price_cents);
        Assert.StartsWith("https://www.mercadopago.com.br/", order.checkout_url);
        Assert.Equal(order.id, Assert.Single((await api.Send<StoreSnapshot>("orders", null, true)).orders).id);

        await api.Send<object>("logout", new { }, true);
        ApiError expired = await Assert.ThrowsAsync<ApiError>(() => api.Send<StoreSnapshot>("orders", null, true));
        Assert.Equal(401, expired.Status);
    }

    [Fact]
    public async Task SuccessReplyThatIsNotJsonIsUnexpected()
    {
        ApiError error = await Assert.ThrowsAsync<ApiError>(() => api.Send<object>("/", null, false));

        Assert.Equal(503, error.Status);
        Assert.Equal("Resposta inesperada do servidor.", error.Message);
    }
}
