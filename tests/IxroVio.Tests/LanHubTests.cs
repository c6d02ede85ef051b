/*
 * Runs the LAN hub end to end over loopback HTTP, with a phone-side client. It checks the health
 * endpoint, pairing with a one-time code, and a sync that must carry the secret handed out at
 * pairing. The local Post helper sends a JSON body, adds the x-shop-secret header only when a
 * secret is given, and returns the status with the parsed reply.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using IxroVio.Data;
using IxroVio.Services.Sync;

namespace IxroVio.Tests;

/// <summary>The hub listens on its own fixed port, 8088; the phone here calls it over loopback.</summary>
public class LanHubTests
{
    [Fact]
    public async Task A_phone_pairs_with_the_open_code_and_syncs_with_the_secret_it_was_given()
    {
        using var shop = new TestDb();
        new ShopRepository(shop.Db).Save(new Shop(0, "Lakshmi Stores", "", "", "", "", null));
        new PartyRepository(shop.Db).Create("Ravi");
        // The hub must be started before any request. The using block stops it when the test ends.
        using var hub = new LanHost(shop.Db);
        hub.Start();
        using var phone = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{LanHost.Port}/") };
        async Task<(HttpStatusCode, JsonNode)> Post(string path, object body, string? secret = null)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(body) };
            if (secret != null) request.Headers.Add("x-shop-secret", secret);
            using var answer = await phone.SendAsync(request);
            return (answer.StatusCode, JsonNode.Parse(await answer.Content.ReadAsStringAsync())!);
        }

        // Before OpenPairing the health reply shows the shop name saved above and pairingOpen
        // false.
        var health = JsonNode.Parse(await phone.GetStringAsync("health"))!;
        Assert.Equal(("Lakshmi Stores", false), (health["shop"]!.GetValue<string>(), health["pairingOpen"]!.GetValue<bool>()));
        // With pairing not yet opened, any code is refused.
        Assert.Equal(HttpStatusCode.Forbidden, (await Post("pair", new { code = "123456" })).Item1);
        var code = hub.OpenPairing();
        // After five wrong guesses even the correct code is refused, so the test has to open
        // pairing again to get a fresh code.
        for (var i = 0; i < 5; i++) Assert.Equal(HttpStatusCode.Forbidden, (await Post("pair", new { code = "99" })).Item1);
        Assert.Equal(HttpStatusCode.Forbidden, (await Post("pair", new { code })).Item1);
        code = hub.OpenPairing();
        var (paired, pairing) = await Post("pair", new { code });
        // A successful pair hands the phone the letter "B" and a secret for later syncs.
        Assert.Equal((HttpStatusCode.OK, "B"), (paired, pairing["letter"]!.GetValue<string>()));
        var secret = pairing["secret"]!.GetValue<string>();

        // A single party in the sync shape: a syncId, an ISO updatedAt taken from Clock.Now, and
        // the party fields.
        var asha = new JsonObject
        {
            ["parties"] = new JsonArray(new JsonObject
            {
                ["syncId"] = "phone-asha", ["updatedAt"] = SyncSerializer.Iso(Clock.Now()), ["name"] = "Asha",
                ["kind"] = "customer", ["phone"] = "98450 22222", ["isArchived"] = false,
            }),
        };
        // A missing secret and a wrong secret both get Unauthorized, and nothing is applied.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Post("sync", asha)).Item1);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Post("sync", asha, "not-it")).Item1);
        var (synced, back) = await Post("sync", asha, secret);

        // The reply counts one applied record and returns the hub's parties, so the phone also
        // receives Ravi, who was created on the desktop. The phone number written to the database
        // proves the party was stored.
        Assert.Equal((HttpStatusCode.OK, 1), (synced, back["applied"]!.GetValue<int>()));
        Assert.Equal(["Asha", "Ravi"], back["parties"]!.AsArray().Select(p => p!["name"]!.GetValue<string>()).Order());
        Assert.Equal("98450 22222", new PartyRepository(shop.Db).All().Single(p => p.Name == "Asha").Phone);
    }
}
