/*
 * Tests the driver-site client against the HTTP server named by PRINTERTOOLBOX_DRIVER_SITE. It
 * covers paged search in two orders, detail pages, download links, streamed downloads with
 * progress and cancellation, error mapping and file-name cleanup. Most tests chain calls: a search
 * result's Url feeds GetDetailAsync, a download option's PageUrl feeds GetDownloadLinksAsync, and
 * a direct link's Url feeds DownloadAsync. One test points the variable at a closed port and
 * restores it in finally, because later tests read it too.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using PrinterToolbox.Services;
using Xunit;

namespace PrinterToolbox.Tests
{
    // Runs against the driver-site stand-in that test.sh starts (PRINTERTOOLBOX_DRIVER_SITE).
    public class DrvSkyClientTests
    {
        /// <summary>
        /// xunit creates a new class instance for each test, so every test gets its own client.
        /// </summary>
        readonly DrvSkyClient _client = new DrvSkyClient();

        [Fact]
        public async Task SearchPagesThroughResultsInBothOrders()
        {
            DrvSearchPage first = await _client.SearchAsync("hp", 1, false, default);
            DrvSearchPage second = await _client.SearchAsync("hp", 2, false, default);
            DrvSearchPage byDate = await _client.SearchAsync("hp", 1, true, default);

            // Pages hold ten items, and page 1 of 2 is full while page 2 holds TotalCount minus
            // 10, so the "hp" catalogue has between 11 and 20 matches.
            Assert.Equal((1, 2, 10), (first.Page, first.TotalPages, first.Items.Count));
            Assert.Equal((2, first.TotalCount - 10), (second.Page, second.Items.Count));
            Assert.All(first.Items.Concat(second.Items), item => Assert.Contains("HP", item.Name));
            // With the flag false, results are ordered by hits, highest first, across pages: the
            // last item on page 1 has at least the hits of any item on page 2. Hits is text and is
            // parsed first, since comparing strings would put "9" above "10".
            Assert.Equal(first.Items.Select(i => long.Parse(i.Hits)).OrderByDescending(h => h), first.Items.Select(i => long.Parse(i.Hits)));
            Assert.True(long.Parse(first.Items[9].Hits) >= second.Items.Max(i => long.Parse(i.Hits)));
            // With the flag true, the order is by Date, newest first.
            Assert.Equal(byDate.Items.Select(i => i.Date).OrderByDescending(d => d), byDate.Items.Select(i => i.Date));
            // An unmatched keyword gives an empty page, not an error.
            Assert.Empty((await _client.SearchAsync("no such model", 1, false, default)).Items);
        }

        [Fact]
        public async Task DetailPageGivesSpecsHardwareIdsAndDownloadVersions()
        {
            DrvSearchResult result = (await _client.SearchAsync("LaserJet P1108", 1, false, default)).Items.Single();

            DrvDriverDetail detail = await _client.GetDetailAsync(result.Url, default);

            // The detail page repeats the list entry's name, size, category and hit count, the
            // last one under DownloadCount.
            Assert.Equal((result.Name, result.Size, result.Category, result.Hits), (detail.Name, detail.Size, detail.Category, detail.DownloadCount));
            // The first spec row has an empty key, so code reading Specs cannot assume every row
            // is labelled.
            Assert.Equal(string.Empty, detail.Specs[0].Key);
            Assert.Contains(detail.Specs, kv => kv.Key == "适用型号" && kv.Value.Contains("P1108"));
            // HardwareIds is a single string with CRLF between the IDs.
            Assert.Contains("USB\\VID_03F0&PID_002A", detail.HardwareIds.Split(new[] { "\r\n" }, StringSplitOptions.None));
            Assert.Equal(new[] { ".exe", ".exe", ".zip" }, detail.Downloads.Select(d => Path.GetExtension(d.FileName)));
            // A URL that is not a driver page yields null, unlike the 404 case, which throws.
            Assert.Null(await _client.GetDetailAsync(Site + "/search?keyword=hp", default));
        }

        [Fact]
        public async Task DownloadPageOffersMultiLineDirectLinkAndCloudLink()
        {
            var links = await _client.GetDownloadLinksAsync((await Option()).PageUrl, default);

            // A link page can offer both a direct multi-line download that carries a file name and
            // a cloud-drive link that is not direct.
            Assert.Contains(links, l => l.IsDirect && l.Label.Contains("多线") && l.FileName == "epson_lq630k.exe");
            Assert.Contains(links, l => !l.IsDirect && l.Label.Contains("网盘"));
        }

        [Fact]
        public async Task DownloadWritesTheServedBytesAndReportsProgress()
        {
            string url = (await _client.GetDownloadLinksAsync((await Option()).PageUrl, default)).First(l => l.IsDirect).Url;
            string file = Path.Combine(Path.GetTempPath(), "drvsky-test.exe");
            long received = 0, total = 0;
            int reports = 0;

            // The callback receives the bytes received so far and the total. At the end both must
            // equal the served length, and more than one call shows progress is reported during
            // the transfer.
            await _client.DownloadAsync(url, file, (r, t) => { received = r; total = t; reports++; }, default);

            byte[] served;
            // The URL is fetched again to get the expected bytes, so the check holds whatever file
            // the server serves.
            using (var http = new HttpClient()) served = await http.GetByteArrayAsync(url);
            Assert.Equal(served, File.ReadAllBytes(file));
            Assert.Equal((served.LongLength, served.LongLength), (received, total));
            Assert.True(reports > 1);
            File.Delete(file);
        }

        [Fact]
        public async Task CancelledDownloadThrowsAndLeavesNoFile()
        {
            string url = (await _client.GetDownloadLinksAsync((await Option()).PageUrl, default)).First(l => l.IsDirect).Url;
            string file = Path.Combine(Path.GetTempPath(), "drvsky-cancel.exe");
            var cts = new CancellationTokenSource();

            // Cancelling from the first progress callback stops the transfer midway. The client
            // must throw OperationCanceledException or a subclass and remove the partial file.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => _client.DownloadAsync(url, file, (r, t) => cts.Cancel(), cts.Token));
            Assert.False(File.Exists(file));
        }

        [Fact]
        public async Task MissingPageAndStoppedSiteThrowDrvSkyException()
        {
            // An HTTP error surfaces as DrvSkyException with the status code in its message.
            var missing = await Assert.ThrowsAsync<DrvSkyException>(() => _client.GetDetailAsync(Site + "/driver/no-such-driver.html", default));
            Assert.Contains("404", missing.Message);

            // A port bound as 0 and then released at once almost surely has no listener, so
            // connecting to it is refused.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            string site = Site;
            Environment.SetEnvironmentVariable("PRINTERTOOLBOX_DRIVER_SITE", "http://127.0.0.1:" + port);
            try
            {
                // A new client is created after the variable changes, and the connection failure
                // maps to the cannot-connect message.
                var stopped = await Assert.ThrowsAsync<DrvSkyException>(() => new DrvSkyClient().SearchAsync("hp", 1, false, default));
                Assert.StartsWith("无法连接驱动天空", stopped.Message);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PRINTERTOOLBOX_DRIVER_SITE", site);
            }
        }

        [Fact]
        public void SafeFileNameReplacesCharactersWindowsForbids()
        {
            // Each of / : ? < > | becomes an underscore, trailing dots and spaces are dropped, and
            // a name made only of dots and spaces becomes "driver".
            Assert.Equal("HP_LaserJet 1020_ Plus_.exe", DrvSkyClient.SafeFileName("HP/LaserJet 1020: Plus?.exe"));
            Assert.Equal("a_b_c_d", DrvSkyClient.SafeFileName("a<b>c|d. "));
            Assert.Equal("driver", DrvSkyClient.SafeFileName(" .. "));
        }

        /// <summary>
        /// The variable is read on each access, so this reflects any change a test makes.
        /// </summary>
        static string Site => Environment.GetEnvironmentVariable("PRINTERTOOLBOX_DRIVER_SITE");

        // The smallest file in the stand-in's catalogue keeps downloads short.
        async Task<DrvDownloadOption> Option()
        {
            DrvSearchResult result = (await _client.SearchAsync("LQ-630K", 1, false, default)).Items.Single();
            // The first download option of the LQ-630K detail page supplies the PageUrl that the
            // link and download tests open.
            return (await _client.GetDetailAsync(result.Url, default)).Downloads[0];
        }
    }
}
