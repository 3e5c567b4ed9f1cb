/*
 * Drives RGS.ProcessPo end to end. Each test writes the gateway's tables as JSON files into a
 * temporary folder named after its order number, runs ProcessPo against that folder and checks the
 * returned text. Where an upload is expected, it also reads the purchase order body back from the
 * server's log of posts to the order path. Every order number carries the run stamp and a distinct
 * suffix, so each test's post can be singled out from the others that share the server.
 */
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using FendaRix.RGSDTO;
using Xunit;

namespace FendaRix.Tests
{
    [Collection("Providers")]
    public class RgsTests
    {
        private readonly ProviderFixture _providers;

        public RgsTests(ProviderFixture providers)
        {
            _providers = providers;
        }

        /// <summary>
        /// Writes the gateway's three tables to a new folder: the login record, the order and
        /// two lines of it beside a line of another order.
        /// </summary>
        private static string Tables(string ordNum, string loginRecord, string link = "7")
        {
            // One folder per order number keeps the tests' tables apart; CreateDirectory does
            // nothing when the folder already exists, so a rerun with the same number overwrites
            // the files.
            string folder = Path.Combine(Path.GetTempPath(), "rgs-" + ordNum);
            Directory.CreateDirectory(folder);
            var json = new JavaScriptSerializer();
            File.WriteAllText(Path.Combine(folder, "edidata.json"), json.Serialize(new[] { new { code = "RGSPOEDI", data = loginRecord } }));
            File.WriteAllText(Path.Combine(folder, "pordidx.json"), json.Serialize(new[]
            {
                new { ordnum = ordNum, method = "Back dock", dadd1 = "Demo Hardware", dadd2 = "12 Main Street", dadd3 = "Springfield", dpostcode = "3000", phone = "03 9000 0000", link = link }
            }));
            // Lines belong to the order through link. With the default link "7", the middle row
            // (link "8") is left out, so the order should carry BOLT-10 and NUT-10 in file order,
            // as the first test asserts.
            File.WriteAllText(Path.Combine(folder, "pordln.json"), json.Serialize(new[]
            {
                new { link = "7", code = "BOLT-10", ordered = "25" },
                new { link = "8", code = "OTHER", ordered = "1" },
                new { link = "7", code = "NUT-10", ordered = "50" }
            }));
            return folder;
        }

        private PurchaseOrder Posted(string ordNum)
        {
            // Single fails the test unless exactly one logged body carries this
            // customer_reference, so each order number must be posted only once.
            string body = _providers.Server.Received("POST", "/api/json/order/v6").Single(b => b.Contains($"\"customer_reference\":\"{ordNum}\""));
            return new JavaScriptSerializer().Deserialize<PurchaseOrder>(body);
        }

        [Fact]
        public void ProcessPoUploadsTheOrderWithItsLines()
        {
            string ordNum = ProviderFixture.Run + "PO1";

            // The login record is three CR LF separated fields, and the test expects the first,
            // ACC100, to become the debtor.
            string result = new RGS().ProcessPo(ordNum, Tables(ordNum, "ACC100\r\nrgsuser\r\nrgspass"), "Demo Application", "RGSPOEDI");

            // A leading "00" marks success in ProcessPo's result and "01" an error, as the other
            // tests expect.
            Assert.Equal($"00The Purchase Order #{ordNum} was uploaded successfuly", result);
            PurchaseOrder order = Posted(ordNum);
            Assert.Equal("ACC100", order.debtor);
            Assert.Equal("12 Main Street", order.delivery_address.address6);
            Assert.Equal("Springfield", order.delivery_address.address7);
            Assert.Equal(new[] { "BOLT-10", "NUT-10" }, order.lines.Select(l => l.item_code));
            Assert.All(order.lines, l => Assert.Equal("SN", l.type));
        }

        [Fact]
        public void ProcessPoRefusesAMissingOrMalformedLoginRecord()
        {
            string ordNum = ProviderFixture.Run + "PO2";
            // This record has only two fields. It gives the format error when looked up under
            // RGSPOEDI, while OTHERCODE matches no row of edidata at all.
            string folder = Tables(ordNum, "ACC100\r\nrgsuser");

            Assert.Equal("01An error has occured : Could not find required RGS data in Infusion (could not locate OTHERCODE record)",
                new RGS().ProcessPo(ordNum, folder, "Demo Application", "OTHERCODE"));
            Assert.Equal("01An error has occured : Could not find required RGS data in Infusion (data in RGSPOEDI record in incorrect format)",
                new RGS().ProcessPo(ordNum, folder, "Demo Application", "RGSPOEDI"));
            // Neither failure may have posted anything for this order number.
            Assert.DoesNotContain(_providers.Server.Received("POST", "/api/json/order/v6"), b => b.Contains(ordNum));
        }

        [Fact]
        public void ProcessPoReadsBareCrRecordsAndPostsAnOrderWithoutLines()
        {
            string ordNum = ProviderFixture.Run + "PO3";

            // The fields are split by bare CR, and link "-1" matches no line row, so the order is
            // expected with an empty lines list, which the server accepts because it only checks
            // that lines is a list.
            string result = new RGS().ProcessPo(ordNum, Tables(ordNum, "ACC300\rrgsuser\rrgspass", "-1"), "Demo Application", "RGSPOEDI");

            Assert.Equal($"00The Purchase Order #{ordNum} was uploaded successfuly", result);
            PurchaseOrder order = Posted(ordNum);
            Assert.Equal("ACC300", order.debtor);
            Assert.Empty(order.lines);
        }

        [Fact]
        public void ProcessPoReportsAnUploadTheApiRefuses()
        {
            string ordNum = ProviderFixture.Run + "PO4";

            // The middle field is empty. The test expects ProcessPo to report the server's 401,
            // which the order path gives for a Basic pair with an empty part.
            Assert.Equal("01An error has occured : The remote server returned an error: (401) Unauthorized.",
                new RGS().ProcessPo(ordNum, Tables(ordNum, "ACC100\r\n\r\nrgspass"), "Demo Application", "RGSPOEDI"));
        }

        [Fact]
        public void ProcessPoUploadsOneOrderAfterAnother()
        {
            // Three uploads in a row, each with a new RGS, its own folder and order number, must
            // all succeed.
            for (int i = 5; i < 8; i++)
            {
                string ordNum = ProviderFixture.Run + "PO" + i;
                Assert.Equal($"00The Purchase Order #{ordNum} was uploaded successfuly",
                    new RGS().ProcessPo(ordNum, Tables(ordNum, "ACC100\r\nrgsuser\r\nrgspass"), "Demo Application", "RGSPOEDI"));
            }
        }
    }
}
