// Stand-in for the game's account and store service: accounts, tokens and orders live in memory,
// and no payment is taken, so orders stay pending and cash never changes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace LandMass.Server;

internal sealed class StoreService
{
    private const string Api = "/landmass/api/v1/";
    private static readonly Dictionary<string, object>[] Packs =
    {
        Pack("cash_1000", 1000, 990), Pack("cash_2500", 2500, 1990), Pack("cash_6000", 6000, 4490)
    };
    private readonly HttpListener listener = new HttpListener();
    private readonly JavaScriptSerializer json = new JavaScriptSerializer();
    private readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>();
    private readonly Dictionary<string, Account> sessions = new Dictionary<string, Account>();

    internal void Start(int port)
    {
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        new Thread(delegate() { while (true) Handle(listener.GetContext()); }) { IsBackground = true }.Start();
    }

    private void Handle(HttpListenerContext context)
    {
        HttpListenerRequest request = context.Request;
        string path = request.Url.AbsolutePath;
        string route = request.HttpMethod + " " + (path.StartsWith(Api) ? path.Substring(Api.Length) : path);
        try
        {
            if (route == "GET /")
            {
                Reply(context, 200, "text/html; charset=utf-8",
                    "<!DOCTYPE html><html><body><h1>LandMass Online</h1><p>Site oficial (stand-in).</p></body></html>");
                return;
            }
            string body = new StreamReader(request.InputStream, request.ContentEncoding).ReadToEnd();
            Dictionary<string, object> fields = body.Length == 0 ? new Dictionary<string, object>()
                : json.Deserialize<Dictionary<string, object>>(body);
            lock (accounts) Route(context, route, fields);
        }
        catch (Exception error)
        {
            Console.Error.WriteLine(error);
            Error(context, 500, "Erro interno do servidor.");
        }
    }

    private void Route(HttpListenerContext context, string route, Dictionary<string, object> fields)
    {
        string authorization = context.Request.Headers["Authorization"] ?? "";
        string token = authorization.StartsWith("Bearer ") ? authorization.Substring(7) : "";
        sessions.TryGetValue(token, out Account player);
        switch (route)
        {
            case "GET catalog":
                Json(context, 200, new { enabled = true, preview = false, packs = Packs });
                break;
            case "POST register":
                string username = Text(fields, "username");
                if (accounts.ContainsKey(username)) { Error(context, 409, "Este usuário já está em uso."); break; }
                Account created = new Account { Password = Text(fields, "password") };
                created.Profile["username"] = username;
                created.Profile["nickname"] = Text(fields, "nickname");
                created.Profile["full_name"] = Text(fields, "full_name");
                created.Profile["email"] = Text(fields, "email");
                created.Profile["cash"] = 0;
                accounts[username] = created;
                Json(context, 200, new { token = NewSession(created), profile = created.Profile });
                break;
            case "POST login":
                if (!accounts.TryGetValue(Text(fields, "username"), out Account account)
                    || account.Password != Text(fields, "password"))
                { Error(context, 401, "Usuário ou senha incorretos."); break; }
                Json(context, 200, new { token = NewSession(account), profile = account.Profile });
                break;
            case "POST logout":
                sessions.Remove(token);
                Json(context, 200, new { });
                break;
            case "GET orders":
                if (player == null) { Error(context, 401, "Sessão expirada. Entre novamente."); break; }
                Json(context, 200, new { profile = player.Profile, orders = Enumerable.Reverse(player.Orders).ToArray() });
                break;
            case "POST orders":
                if (player == null) { Error(context, 401, "Sessão expirada. Entre novamente."); break; }
                Dictionary<string, object> pack = Packs.FirstOrDefault(item => (string)item["id"] == Text(fields, "pack_id"));
                if (pack == null) { Error(context, 404, "Pacote não encontrado."); break; }
                string id = Guid.NewGuid().ToString("N");
                Dictionary<string, object> order = new Dictionary<string, object>
                {
                    ["id"] = id, ["cash"] = pack["cash"], ["price_cents"] = pack["price_cents"], ["status"] = "pending",
                    ["checkout_url"] = "https://www.mercadopago.com.br/checkout/v1/redirect?pref_id=" + id
                };
                player.Orders.Add(order);
                Json(context, 200, order);
                break;
            default:
                Error(context, 404, "Recurso não encontrado.");
                break;
        }
    }

    private string NewSession(Account account)
    {
        string token = Guid.NewGuid().ToString("N");
        sessions[token] = account;
        return token;
    }

    private static string Text(Dictionary<string, object> fields, string name)
    {
        return fields.TryGetValue(name, out object value) ? Convert.ToString(value) : "";
    }

    private static Dictionary<string, object> Pack(string id, int cash, int priceCents)
    {
        return new Dictionary<string, object> { ["id"] = id, ["cash"] = cash, ["price_cents"] = priceCents };
    }

    private void Error(HttpListenerContext context, int status, string message)
    {
        Json(context, status, new { error = message });
    }

    private void Json(HttpListenerContext context, int status, object value)
    {
        Reply(context, status, "application/json; charset=utf-8", json.Serialize(value));
    }

    private static void Reply(HttpListenerContext context, int status, string contentType, string text)
    {
        byte[] data = Encoding.UTF8.GetBytes(text);
        context.Response.StatusCode = status;
        context.Response.ContentType = contentType;
        context.Response.ContentLength64 = data.Length;
        context.Response.OutputStream.Write(data, 0, data.Length);
        context.Response.Close();
    }

    private sealed class Account
    {
        internal string Password;
        internal readonly Dictionary<string, object> Profile = new Dictionary<string, object>();
        internal readonly List<Dictionary<string, object>> Orders = new List<Dictionary<string, object>>();
    }
}
