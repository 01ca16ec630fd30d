/*
 * Exercises the lookups that pick the channel whose keys are used for electronic waybills. A
 * channel qualifies by platform and by a flag option stored as "True", "TRUE", "1" or similar.
 * When the requested channel does not qualify, most lookups fall back to another channel that
 * does. Seeded channels carry values such as session-, user-, key- and market- followed by the
 * channel id, which lets the assertions tell which channel a result came from. Results reach the
 * caller as return values, ref or out parameters, or DataTables.
 */
using System;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Torvoza.Kingshop.Commons;
using Xunit;

namespace Torvoza.Kingshop.NewDal.Tests
{
    public class WaybillTests : DatabaseTest
    {
        private readonly KS2_Customer customer = new KS2_Customer();

        [Fact]
        public void TaobaoSessionKeysComeFromFlaggedPlatformOneChannels()
        {
            // T1 and T2 are flagged, T3 is explicitly not flagged, and T4 is flagged but on
            // platform 2.
            Channel("T1", 1, "KS2_EExpressNo", "True");
            Channel("T2", 1, "KS2_EExpressNo", "1");
            Channel("T3", 1, "KS2_EExpressNo", "False");
            Channel("T4", 2, "KS2_EExpressNo", "True");
            string realUserId = "unchanged";

            // The parameterless lookup is expected to return T2's key, one of the two flagged
            // platform-1 channels.
            Assert.Equal("session-T2", customer.GetTaoBaoSessionKey());
            Assert.Equal("session-T1", customer.GetWaybillSessionKey("T1", ref realUserId));
            Assert.Equal("user-T1", realUserId);
            // T3 is not flagged, so it falls back to the key of some flagged channel. Only the
            // prefix is checked.
            Assert.StartsWith("session-T", customer.GetWaybillSessionKey("T3", ref realUserId));
            // The branch-code lookup returns T3's own key even though T3's flag is False.
            Assert.Equal("session-T3", customer.GetWaybillBranchCodeSessionKey("T3", ref realUserId));
            Assert.Equal("user-T3", realUserId);
            // For a platform 2 channel, the result is empty and realUserId keeps its previous
            // value.
            Assert.Equal("", customer.GetWaybillBranchCodeSessionKey("T4", ref realUserId));
            Assert.Equal("user-T3", realUserId);
        }

        [Fact]
        public void WaybillSessionKeyIsEmptyAndLeavesRealUserIdWithoutAFlaggedChannel()
        {
            Channel("T1", 1);
            string realUserId = "unchanged";

            Assert.Equal("", customer.GetTaoBaoSessionKey());
            Assert.Equal("", customer.GetWaybillSessionKey("T1", ref realUserId));
            // When nothing qualifies, the ref argument is not overwritten.
            Assert.Equal("unchanged", realUserId);
        }

        [Fact]
        public void JDWebBillInfoGivesTheRequestedChannelBeforeTheFallback()
        {
            Guid tpm = Guid.NewGuid();
            Insert("ThirdPlatformManagement", "AutoID,SessionKey", tpm, "tpm-session");
            Channel("J1", 2, "KS2_ISOpenJDExpress", "True");
            Channel("J2", 43, "KS2_ISOpenJDExpress", "1");
            Channel("J3", 2);
            // Links J2 to the management row, whose SessionKey is expected to be the one returned
            // for J2.
            Execute("UPDATE KS2_Customer SET ThirdPlatformManagementAutoID = @p0 WHERE KSCustomer_ID = 'J2'", tpm);
            Execute("UPDATE KS2_Customer SET MarketID = '' WHERE KSCustomer_ID = 'J1'");

            DataTable requested = customer.GetJDWebBillCustomerInfo("J2");
            DataTable fallback = customer.GetJDWebBillCustomerInfo("J3");

            // The requested channel yields two rows, and both carry the session key of the linked
            // management row.
            Assert.Equal(new object[] { "tpm-session", "tpm-session" }, requested.Rows.Cast<DataRow>().Select(r => r["SessionKey"]));
            // J3 is not flagged, so the fallback returns only J2, identified by platform 43 and
            // its own AppKey.
            Assert.Equal(new object[] { 43 }, fallback.Rows.Cast<DataRow>().Select(r => r["PlatformID"]));
            Assert.Equal("key-J2", fallback.Rows[0]["AppKey"]);
        }

        [Fact]
        public void WaybillChannelOfAPlatformAndOption()
        {
            // K1's flag is uppercase "TRUE". The assertions treat it as set as well.
            Channel("K1", 5, "MyOption", "TRUE");
            Channel("K2", 5, "MyOption", "True");

            DataTable requested = customer.GetWaybillKS2Customer("K2", 5, "MyOption");
            DataTable fallback = customer.GetWaybillKS2Customer("NONE", 5, "MyOption");

            // Both flagged channels are returned, with the requested K2 first.
            Assert.Equal(2, requested.Rows.Count);
            Assert.Equal("K2", requested.Rows[0]["KSCustomer_ID"]);
            // An unknown channel still gets one qualifying channel of the platform.
            Assert.Single(fallback.Rows);
            Assert.Empty(customer.GetWaybillKS2Customer("K1", 6, "MyOption").Rows);
        }

        /// <summary>
        /// Encrypts UTF-8 text with DES, using the ASCII bytes of the shared key and IV values, and
        /// returns it as Base64. This produces stored values that the platform 43 lookup must
        /// decrypt.
        /// </summary>
        private static string Encode(string text)
        {
            using (DES des = DES.Create())
            using (ICryptoTransform encryptor = des.CreateEncryptor(Encoding.ASCII.GetBytes(GlobalStaticVariable.SetKEY), Encoding.ASCII.GetBytes(GlobalStaticVariable.SetVI)))
            {
                byte[] data = Encoding.UTF8.GetBytes(text);
                return Convert.ToBase64String(encryptor.TransformFinalBlock(data, 0, data.Length));
            }
        }

        [Fact]
        public void AlphaWaybillKeysReportTheChannelUsedAndDecodePlatform43()
        {
            // A1 is on platform 43, and its AppKey, AppSecret and SessionKey are stored encrypted.
            // RealUserId, MarketID and SellerNo are stored as plain text.
            Insert("KS2_Customer", "KSCustomer_ID,PlatformID,AppKey,AppSecret,SessionKey,RealUserId,MarketID,SellerNo", "A1", 43, Encode("app"), Encode("secret"), Encode("session"), "real", "market", "seller");
            Insert("KS2_Options", "KSCustomer_ID,Key,Data", "A1", "KS2_EAlphaExpressNo", "True");
            Channel("A2", 2, "KS2_EAlphaExpressNo", "1");
            string appKey = "", appSecret = "", sessionKey = "", marketId = "", sellerNo = "", realUserId = "";

            customer.GetAlphaWaybillKey("A1", ref appKey, ref appSecret, ref sessionKey, ref marketId, ref sellerNo);
            // The three encrypted fields come back decrypted. The fourth ref parameter receives
            // the RealUserId column value, not MarketID.
            Assert.Equal(new[] { "app", "secret", "session", "real", "seller" }, new[] { appKey, appSecret, sessionKey, marketId, sellerNo });

            string used = "A2";
            // The seven-argument overload keeps the requested channel id in used when that channel
            // qualifies.
            customer.GetAlphaWaybillKey(ref used, ref appKey, ref appSecret, ref sessionKey, ref realUserId, ref marketId, ref sellerNo);
            Assert.Equal(new[] { "A2", "key-A2", "session-A2", "user-A2", "market-A2" }, new[] { used, appKey, sessionKey, realUserId, marketId });

            used = "NONE";
            // For a channel that does not qualify, used is replaced with the id of the qualifying
            // channel actually read, which is either A1 or A2.
            customer.GetAlphaWaybillKey(ref used, ref appKey, ref appSecret, ref sessionKey, ref marketId, ref sellerNo);
            Assert.StartsWith("A", used);
            Assert.NotEqual("NONE", used);
        }

        [Fact]
        public void WaybillAppKeysFallBackToTheFirstQualifyingChannel()
        {
            Channel("W2", 1, "KS2_EExpressNo", "TRUE");
            // W1 is inserted after W2, yet the fallbacks below expect W1 as the first qualifying
            // channel.
            Channel("W1", 1, "KS2_EExpressNo", "1");
            Channel("W3", 1);
            Channel("X1", 7, "ChildMother", "true");
            string realUserId, appKey;

            customer.GetWaybillAppKey("W2", out realUserId, out appKey);
            Assert.Equal(new[] { "user-W2", "key-W2" }, new[] { realUserId, appKey });
            // W3 is not flagged, so both out values come from W1.
            customer.GetWaybillAppKey("W3", out realUserId, out appKey);
            Assert.Equal(new[] { "user-W1", "key-W1" }, new[] { realUserId, appKey });
            // The Common variant takes the platform and option key as text. W1 is on platform 1,
            // so the values fall back to X1 on platform 7.
            customer.GetWaybillAppKeyCommon("W1", out realUserId, out appKey, "7", "ChildMother");
            Assert.Equal(new[] { "user-X1", "key-X1" }, new[] { realUserId, appKey });
            // When no channel of platform 8 has the option, both out values are set to empty
            // strings.
            customer.GetWaybillAppKeyCommon("W1", out realUserId, out appKey, "8", "ChildMother");
            Assert.Equal(new[] { "", "" }, new[] { realUserId, appKey });
            Assert.Equal("W1", customer.GetWaybillAppKey().Rows[0]["KSCustomer_ID"]);
            Assert.Equal("X1", customer.GetWaybillAppKeyCommon("7", "ChildMother").Rows[0]["KSCustomer_ID"]);
        }
    }
}
