/*
 * GetParticipantInfoAsync sends a GET to True API's participants list for one INN and takes the
 * entry with that INN from the answer. It returns null when the list is empty.
 */
using ChestnyZnakCli;

namespace ChestnyZnakCli.Tests;

/// <summary>
/// The participant read when an organisation is connected: its name and the product groups the
/// connect section offers come from True API's participants answer.
/// </summary>
public class ConnectParticipantTests
{
    [Fact]
    public async Task Participant_of_the_asked_inn_is_taken_with_its_name_and_product_groups()
    {
        var handler = new TrueApiStandIn(_ => TrueApiStandIn.Json("""
            [
              {"inn":"7700000000","name":"ООО «Другая»","productGroups":["shoes"]},
              {"inn":"7707083893","name":"ООО «Ромашка»","status":"Зарегистрирован","productGroups":["milk","water"]}
            ]
            """));
        var client = TrueApiStandIn.Client(handler);

        var participant = await client.GetParticipantInfoAsync("7707083893");

        var request = Assert.Single(handler.Requests);
        Assert.Equal(HttpMethod.Get, request.Method);
        // The INN goes in the inns query of the v3 participants call, and the bearer token is the
        // one the test client was built with.
        Assert.Equal("https://markirovka.crpt.ru/api/v3/true-api/participants?inns=7707083893", request.Uri.AbsoluteUri);
        Assert.Equal("Bearer token-1", request.Authorization);
        Assert.NotNull(participant);
        // The answer lists another participant first, so the match is by INN, not by position.
        Assert.Equal("ООО «Ромашка»", participant.Name);
        Assert.Equal(["milk", "water"], participant.ProductGroups);
    }

    [Fact]
    public async Task Empty_participants_answer_gives_no_participant()
    {
        var handler = new TrueApiStandIn(_ => TrueApiStandIn.Json("[]"));
        var client = TrueApiStandIn.Client(handler);

        Assert.Null(await client.GetParticipantInfoAsync("7707083893"));
    }
}
