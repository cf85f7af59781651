/*
 * Builds signed payment URLs for a payment gateway and checks the signature on returned query
 * strings. The constructor loads the shared secret from the database, and both directions sign
 * with it. GetPayUrl checks required fields, collects the order parameters sorted by name, signs
 * them and URL-encodes them onto the gateway address. GetPayValueFromUrl signs every query
 * parameter except sign and copies the result fields into the public members only when the
 * signatures match.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace tenpay_med_aspx
{
    //财付通中介担保接口：生成签名的支付链接，校验财付通返回的签名
    public class Md5Pay
    {
        private const string Gateway = "https://www.tenpay.com/cgi-bin/med/show_opentrans.cgi";
        public string Seller = "", Key = "", Chnid = "", Mch_name = "", Mch_desc = "", Mch_vno = "", Transport_desc = "", Status = "";
        public int Mch_price, Transport_fee, Retcode = -1;

        public Md5Pay()
        {
            //平台的财付通密钥，校验返回时也用它
            DrabeTra.YX_sql exsql = new DrabeTra.YX_sql();
            // If no row is found, Key stays empty and GetPayUrl fails with "key".
            System.Data.SqlClient.SqlDataReader dr = exsql.Re_dr("select YX_CaiFuTongKey from YX_Onlinepayment where YX_ID=11");
            if (dr.Read())
                Key = dr["YX_CaiFuTongKey"].ToString();
            dr.Close();
            exsql.Close();
        }

        //非空参数按名称排序，name=value 以 & 连接，末尾加 &key=密钥，取 UTF-8 的 MD5，大写十六进制
        private string Sign(SortedDictionary<string, string> values)
        {
            // Empty values are dropped before joining, so blank fields do not change the digest;
            // for example a=1, b="", c=3 with key K signs "a=1&b... "a=1&c=3&key=K".
            string text = string.Join("&", values.Where(v => !string.IsNullOrEmpty(v.Value)).Select(v => v.Key + "=" + v.Value)) + "&key=" + Key;
            return BitConverter.ToString(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "");
        }

        public bool GetPayUrl(ref string retstr)
        {
            long vno;
            // Checks run in this order and report only the first failure; Mch_vno must parse as a
            // positive long.
            string missing = Seller == "" ? "seller" : Key == "" ? "key" : Chnid == "" ? "chnid"
                : !long.TryParse(Mch_vno, out vno) || vno <= 0 ? "mch_vno" : string.IsNullOrEmpty(Mch_name) ? "mch_name"
                : Mch_price <= 0 ? "mch_price" : null;
            if (missing != null)
            {
                retstr = "缺少参数：" + missing;
                return false;
            }
            Uri page = HttpContext.Current.Request.Url;
            // Ordinal comparison sorts keys by character code, and the signed text follows that
            // order.
            SortedDictionary<string, string> values = new SortedDictionary<string, string>(StringComparer.Ordinal)
            {
                { "chnid", Chnid }, { "cmdno", "12" }, { "encode_type", "2" }, { "mch_desc", Mch_desc }, { "mch_name", Mch_name },
                { "mch_price", Mch_price + "" }, { "mch_returl", new Uri(page, "paynotify.aspx").AbsoluteUri }, { "mch_type", "1" },
                { "mch_vno", Mch_vno }, { "need_buyerinfo", "2" }, { "seller", Seller }, { "show_url", new Uri(page, "payshow.aspx").AbsoluteUri },
                { "transport_desc", Transport_desc }, { "transport_fee", Transport_fee + "" }, { "version", "2" }
            };
            values["sign"] = Sign(values);
            // sign is added after signing, so it is not part of its own digest; values are
            // URL-encoded only here, not in the signed text.
            retstr = Gateway + "?" + string.Join("&", values.Select(v => v.Key + "=" + HttpUtility.UrlEncode(v.Value, Encoding.UTF8)));
            return true;
        }

        public bool GetPayValueFromUrl(NameValueCollection query, ref string retstr)
        {
            SortedDictionary<string, string> values = new SortedDictionary<string, string>(StringComparer.Ordinal);
            foreach (string name in query.AllKeys)
                if (name != "sign")
                    values[name] = query[name];
            // The comparison is case-sensitive against Sign's uppercase hex.
            if (query["sign"] != Sign(values))
            {
                retstr = "签名校验失败";
                return false;
            }
            // int.Parse throws if retcode is absent or not numeric, even after the signature has
            // matched.
            Retcode = int.Parse(query["retcode"]);
            Status = query["status"];
            Mch_vno = query["mch_vno"];
            Seller = query["seller"];
            Chnid = query["chnid"];
            return true;
        }
    }
}
