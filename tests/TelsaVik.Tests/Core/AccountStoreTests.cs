/*
 * Checks that AccountStore.PlansUriAsync accepts a payment handoff URL only when it points at the
 * backend's own payment page and carries a well-formed handoff value. A Wire hook lets the real
 * response through. For the handoff endpoint only, it rewrites the returned url with
 * Regex.Replace, so each row changes one part of the address; a null pattern leaves it untouched.
 * Accepted rows must yield the backend's payment path and mark a website payment as pending.
 * Refused rows must throw PaymentHandoffException with InvalidResponse and leave nothing pending.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using TelsaVik.Core.Accounts;
using Xunit;

namespace TelsaVik.Tests.Core;

public sealed class AccountStoreTests(BackendFixture fixture) : IClassFixture<BackendFixture>
{
    [Theory]
    [InlineData(null, null, true)]
    [InlineData("handoff=.*", "handoff=AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA", true)] // 32 zero bytes
    [InlineData("^https:", "http:", false)]
    [InlineData(@"127\.0\.0\.1", "localhost", false)]
    [InlineData("/payment#", "/pay#", false)]
    [InlineData("#", "?plan=pro#", false)]
    [InlineData("#handoff=", "#token=", false)]
    [InlineData("handoff=.", "handoff=", false)] // 42 characters
    [InlineData("handoff=.*", "handoff=AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAB", false)] // not canonical base64url
    public async Task OnlyAHandOffToThePaymentPageOfThisHostIsOpened(string? pattern, string? replacement, bool accepted)
    {
        var wire = new Wire(async (request, send) =>
        {
            var response = await send();
            // Every other path, such as the sign-in calls SignInAsync makes, passes through
            // unaltered, so only the handoff answer is tampered with.
            if (pattern is null || request.RequestUri!.AbsolutePath != "/api/v1/web/payment-handoff") return response;
            var url = (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("url").GetString()!;
            response.Content = JsonContent.Create(new { url = Regex.Replace(url, pattern, replacement!) });
            return response;
        });
        using var account = await fixture.Backend.SignInAsync(wire: wire);

        if (accepted)
        {
            var url = await account.Store.PlansUriAsync();
            // GetLeftPart drops the query and fragment, and any https scheme is lowered to http so
            // it can be compared with the loopback http address of the backend.
            Assert.Equal(new Uri(fixture.Backend.Url, "payment").AbsoluteUri, url.GetLeftPart(UriPartial.Path).Replace("https:", "http:"));
            Assert.True(account.Store.IsWebsitePaymentPending);
        }
        else
        {
            var ex = await Assert.ThrowsAsync<PaymentHandoffException>(() => account.Store.PlansUriAsync());
            Assert.Equal(PaymentHandoffFailure.InvalidResponse, ex.Failure);
            Assert.False(account.Store.IsWebsitePaymentPending);
        }
    }
}
