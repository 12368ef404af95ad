// BaseHttpRequest's rules against the backend stand-in: the bearer header, top-level arrays wrapped for
// arrays and lists (and refused for a plain type), a non-2xx answer as a failure (ValueResult).
using System.Collections.Generic;
using System.Threading.Tasks;
using Servers;
using Xunit;

/// <summary>
/// Calls BaseHttpRequest directly against Backend.BaseUrl and waits on each returned task with
/// Await. It checks that a request sent before any token fails and one sent after SetToken
/// succeeds. It also checks that the generic target type decides whether a top-level JSON array can
/// be read.
/// </summary>
public class FloorsHttpTests : FloorsTest
{
    /// <summary>
    /// Pumps engine frames until the task has finished, so reading Result afterwards never blocks.
    /// If the task never completes, RunUntil fails the test after its default 30 game seconds.
    /// </summary>
    private T Await<T>(Task<T> task)
    {
        RunUntil(() => task.IsCompleted);
        return task.Result;
    }

    [Fact]
    public void The_token_goes_as_a_bearer_header_and_a_refusal_is_a_failure()
    {
        var http = new BaseHttpRequest(Backend.BaseUrl);
        // No token has been set yet, so the request is refused. The 401 status shows up in
        // ErrorMessage, and Value keeps its default, which is null for an array.
        var refused = Await(http.GetAsync<FloorValue[]>("maps/user/floors"));
        Assert.False(refused.IsSuccess);
        Assert.Contains("401", refused.ErrorMessage);
        Assert.Null(refused.Value);

        var login = Await(http.PostAsync<LoginResData, LoginRequest>("auth/public/login", new LoginRequest { username = "bob", password = "bob-pass" }));
        Assert.True(login.IsSuccess);
        Assert.Null(login.ErrorMessage);
        // The same http instance is reused, so the token set here goes with every later request on
        // it.
        http.SetToken(login.Value.token);
        var floors = Await(http.GetAsync<FloorValue[]>("maps/user/floors"));
        Assert.True(floors.IsSuccess);
        // Bob's three floors come back in order, and only the third is not allowed.
        Assert.Equal(new[] { true, true, false }, System.Array.ConvertAll(floors.Value, f => f.isAllowed));
    }

    [Fact]
    public void A_top_level_array_is_read_into_an_array_or_a_list_but_not_into_a_plain_type()
    {
        var http = new BaseHttpRequest(Backend.BaseUrl);
        var login = Await(http.PostAsync<LoginResData>("auth/public/login", "{\"username\":\"alice\",\"password\":\"alice-pass\"}"));
        http.SetToken(login.Value.token);

        // The same top-level array that was read into FloorValue[] earlier is read here into a
        // List, in the same order.
        var list = Await(http.GetAsync<List<FloorValue>>("maps/user/floors"));
        Assert.True(list.IsSuccess);
        Assert.Equal(new[] { "ground_floor", "floor_1", "floor_2" }, list.Value.ConvertAll(f => f.id));
        // A single object cannot take an array, so the call reports a failed result carrying the
        // deserializer's message instead of throwing.
        var plain = Await(http.GetAsync<FloorValue>("maps/user/floors"));
        Assert.False(plain.IsSuccess);
        Assert.Equal("JSON must represent an object type.", plain.ErrorMessage);
    }
}
