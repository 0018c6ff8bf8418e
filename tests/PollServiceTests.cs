/*
 * Drives the poll web service through HTTP form posts and parses its XML replies in the
 * tempuri.org namespace. Small helpers create polls, cast votes and read counts. Each test checks
 * one service method against polls it created itself, and fresh GUID names keep tests from
 * matching one another's polls.
 */
using System.Net;
using System.Xml.Linq;
using Xunit;

// Calls the running service (./start.sh) over HTTP POST, as its users do.
public class PollServiceTests
{
    static readonly HttpClient Http = new() { BaseAddress = new Uri("http://127.0.0.1:8080/PollService.asmx/") };
    static readonly XNamespace Ns = "http://tempuri.org/";

    static (HttpStatusCode Status, string Body) Post(string method, params (string Name, object Value)[] fields)
    {
        var form = new FormUrlEncodedContent(fields.Select(f => KeyValuePair.Create(f.Name, f.Value.ToString())));
        var response = Http.PostAsync(method, form).Result;
        return (response.StatusCode, response.Content.ReadAsStringAsync().Result);
    }

    static XElement Call(string method, params (string, object)[] fields)
    {
        var (status, body) = Post(method, fields);
        // A non-OK status fails the test with the response body as its message, so a server error
        // shows its text.
        Assert.True(status == HttpStatusCode.OK, body);
        return XElement.Parse(body);
    }

    /// <summary>
    /// Reads the six child elements by name in a fixed order. A missing element gives null through
    /// the string cast rather than throwing.
    /// </summary>
    static string[] Fields(XElement poll) =>
        new[] { "ID", "Question", "option1", "option2", "option3", "option4" }.Select(n => (string)poll.Element(Ns + n)!).ToArray();

    static int AddPoll(string question) =>
        (int)Call("AddPoll", ("Question", question), ("option1", "a"), ("option2", "b"), ("option3", "c"), ("option4", "d"));

    static string Vote(string user, int poll, int option) =>
        (string)Call("CastVoteByPollId", ("UserId", user), ("PollId", poll), ("SelectedOption", option));

    /// <summary>
    /// Drops ID and Question, leaving the four option counts as strings in option order. For
    /// example, one vote for option 2 gives 0, 1, 0, 0.
    /// </summary>
    static string[] Counts(int poll) => Fields(Call("GetPollResultById", ("PollId", poll)))[2..];

    static string NewName() => Guid.NewGuid().ToString("N");

    [Fact]
    public void AddPollStoresThePollThatGetPollByIdReturns()
    {
        var question = NewName();
        int id = AddPoll(question);
        Assert.Equal([$"{id}", question, "a", "b", "c", "d"], Fields(Call("GetPollById", ("PollId", id))));
    }

    [Fact]
    public void GetLatestPollIsThePollAddedLast()
    {
        AddPoll(NewName());
        int id = AddPoll(NewName());
        // Holds only if no other poll is added between the second AddPoll and this call.
        Assert.Equal($"{id}", Fields(Call("GetLatestPoll"))[0]);
    }

    [Fact]
    public void GetListOfPollsHoldsEveryPoll()
    {
        int first = AddPoll(NewName()), second = AddPoll(NewName());
        var ids = Call("GetListOfPolls").Elements(Ns + "PollServiceBO").Select(p => Fields(p)[0]).ToList();
        Assert.Contains($"{first}", ids);
        Assert.Contains($"{second}", ids);
    }

    [Fact]
    public void CastVoteByPollIdCountsAUsersVoteOnce()
    {
        int id = AddPoll(NewName());
        string user = NewName(), counted = Vote(user, id, 2), repeated = Vote(user, id, 3);
        // The two reply texts must differ so that a repeat can be told apart. The counts then show
        // that the second vote, for option 3, was not counted.
        Assert.NotEqual(counted, repeated);
        Assert.Equal(["0", "1", "0", "0"], Counts(id));
    }

    [Fact]
    public void CastMyVoteVotesOnTheLatestPoll()
    {
        int id = AddPoll(NewName());
        // No poll ID is sent, so the vote must land on the poll just added, which is the latest.
        Call("CastMyVote", ("UserId", NewName()), ("SelectedOption", 3));
        Assert.Equal(["0", "0", "1", "0"], Counts(id));
    }

    [Fact]
    public void GetPollResultByIdCountsTheVotesOfEachOption()
    {
        int id = AddPoll(NewName());
        Assert.Equal(["0", "0", "0", "0"], Counts(id));
        foreach (int option in new[] { 1, 4, 1 }) Vote(NewName(), id, option);
        Assert.Equal(["2", "0", "0", "1"], Counts(id));
    }

    [Fact]
    public void GetAllPollResultsGivesARowForEachPoll()
    {
        int voted = AddPoll(NewName()), unvoted = AddPoll(NewName());
        Vote(NewName(), voted, 4);
        var rows = Call("GetAllPollResults").Elements(Ns + "PollServiceBO").Select(Fields).ToDictionary(f => f[0], f => f[2..]);
        Assert.Equal(["0", "0", "0", "1"], rows[$"{voted}"]);
        Assert.Equal(["0", "0", "0", "0"], rows[$"{unvoted}"]);
    }

    [Fact]
    public void AnUnknownPollGivesTheEmptyPollAndRefusesVotes()
    {
        // No poll is expected to have ID int.MaxValue. The reply is a poll with ID 0, and a vote
        // on that ID fails with status 500 and a body holding Data error.
        Assert.Equal("0", Fields(Call("GetPollById", ("PollId", int.MaxValue)))[0]);
        var (status, body) = Post("CastVoteByPollId", ("UserId", NewName()), ("PollId", int.MaxValue), ("SelectedOption", 1));
        Assert.Equal(HttpStatusCode.InternalServerError, status);
        Assert.Contains("Data error", body);
    }
}
