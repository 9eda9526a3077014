/*
 * Signs a fixed GET request with AwsSigV4.Sign at a fixed instant. It then compares the x-amz-date
 * header and the whole Authorization header with known expected values.
 */
using Dallavel.Cloud;

namespace Dallavel.Tests.Cloud;

public class AwsSigV4Tests
{
    // The IAM ListUsers example of AWS's published Signature Version 4 walkthrough.
    [Fact]
    public void SignMatchesThePublishedExample()
    {
        var req = new HttpRequestMessage(HttpMethod.Get, "https://iam.amazonaws.com/?Action=ListUsers&Version=2010-05-08")
        {
            Content = new ByteArrayContent([])
        };
        // Content-Type is one of the signed headers, so it must be set exactly as given before
        // signing.
        req.Content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse("application/x-www-form-urlencoded; charset=utf-8");

        // The second argument is the empty body. The region and service name make up the
        // credential scope in the expected header.
        AwsSigV4.Sign(req, [], "AKIDEXAMPLE", "wJalrXUtnFEMI/K7MDENG+bPxRfiCYEXAMPLEKEY", "us-east-1", "iam",
            new DateTimeOffset(2015, 8, 30, 12, 36, 0, TimeSpan.Zero));

        Assert.Equal("20150830T123600Z", req.Headers.GetValues("x-amz-date").Single());
        Assert.Equal("AWS4-HMAC-SHA256 Credential=AKIDEXAMPLE/20150830/us-east-1/iam/aws4_request, " +
                     "SignedHeaders=content-type;host;x-amz-date, " +
                     "Signature=5d672d79c15b13162d9279b0855cfba6789a8edb4c82c400e06b5924a6f2b5d7",
            req.Headers.GetValues("Authorization").Single());
    }
}
