/*
 * Builds a payment redirect for an order when the pay button is clicked. The handler reads the
 * order by the request's id (only when type is 1), then the product named by that order for its
 * name and freight text, then the seller's payment account plus a shared key and channel, and
 * copies all of it into an Md5Pay object. One YX_sql instance serves every query in turn, so each
 * reader and the connection are closed before the next query opens. On success the browser is
 * redirected to the generated URL; otherwise the error text is shown in labErrmsg.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace tenpay_med_aspx
{
    public class md5_pay : System.Web.UI.Page
    {
        protected System.Web.UI.WebControls.Button btPay;
        protected System.Web.UI.WebControls.Label labErrmsg;
        protected System.Web.UI.HtmlControls.HtmlForm Form1;

        protected void Page_Load(object sender, EventArgs e)
        {

        }
        protected override void OnInit(EventArgs e)
        {
            //
            // CODEGEN: 该调用是 ASP.NET Web 窗体设计器所必需的。
            //
            InitializeComponent();
            base.OnInit(e);
        }

        #region Web Form 设计器生成的代码
        private void InitializeComponent()
        {

        }
        #endregion
        /// <summary>
        /// Shared by all queries in btPay_Click; its Close calls let the next Re_dr start on a
        /// fresh connection.
        /// </summary>
        private DrabeTra.YX_sql exsql = new DrabeTra.YX_sql();
        protected void btPay_Click(object sender, EventArgs e)
        {
            string mch_desc = "dfdffd";
            // Starts as the posted attach value and is replaced by the product name once the
            // product row is found.
            string title = Request["attach"]; //如果只有一个商品则用商品名当做商品检索描述
            long out_trade_no = 0;
            // Only type 1 loads an order; any other value leaves p_id and userid at 0, which the
            // later checks report.
            int type = Convert.ToInt32(Request["type"]);
            int id = Convert.ToInt32(Request["id"]);
            int p_id = 0;
            string onlinetype = "";
            long total_fee = 0;
            long transport_fee = 0;  //商品运费，运费必须和物流方式中的一样
            int userid = 0;
            string caifutong_user = "";
            string caifutong_key = "";
            string Yunfei_description = "";

            Md5Pay ma_vpay = new Md5Pay();
            #region 鼠标订单付款情况
            // Only the order query sits inside this try; failures in the product and account
            // queries below are not caught here.
            try
            {
                if (type == 1)
                {
                    string sql = "Select YX_userid,YX_SumPrice,yx_dgoodsprice,YX_OrderFormID,YX_Proid from YX_OrderForm where YX_ID=" + id;
                    System.Data.SqlClient.SqlDataReader dr = exsql.Re_dr(sql);
                    if (dr.Read())
                    {
                        // Prices are stored in yuan and converted to integer fen, so a sum of 12.5
                        // becomes 1250; Convert.ToInt64 rounds to the nearest integer rather than
                        // truncating.
                        total_fee = Convert.ToInt64(Convert.ToDouble(dr["YX_SumPrice"]) * 100);  //**付款金额必须为整数，单位为分 *
                        transport_fee = Convert.ToInt64(Convert.ToDouble(dr["yx_dgoodsprice"]) * 100);
                        userid = Convert.ToInt32(dr["YX_userid"]);
                        out_trade_no = Convert.ToInt64(dr["YX_OrderFormID"]);
                        p_id = Convert.ToInt32(dr["YX_Proid"]);
                    }
                    else
                    {
                        DrabeTra.DrabeTra_fc.Show_Msg("不存在数据");
                    }
                    dr.Close();
                }
            }
            catch
            {
                exsql.Close();  //关闭未关的读取器，后面的查询才能重开连接
                DrabeTra.DrabeTra_fc.Show_Msg("订单有误");
            }
            #endregion
            #region 当点击购物车的一个键直接购买的情况
            if (p_id == 0)
            {
                DrabeTra.DrabeTra_fc.Show_Msg("获取卖家信息有误");
            }
            else
            {
                string sql = "Select YX_ProductName,YX_yhdyf from YX_Product where YX_ID=" + p_id;
                System.Data.SqlClient.SqlDataReader dr = exsql.Re_dr(sql);
                if (dr.Read())
                {

                    mch_desc = dr["YX_ProductName"].ToString();
                    title = dr["YX_ProductName"].ToString();
                    // int.Parse throws if the column is empty or null, since this query is outside
                    // the try.
                    int YX_yhdyf = int.Parse(dr["YX_yhdyf"].ToString());
                    // Values other than 1 and 2 leave the freight description empty.
                    if (YX_yhdyf == 1)
                    {
                        Yunfei_description = "卖家承担运费";
                    }
                    else if (YX_yhdyf == 2)
                    {
                        Yunfei_description = "买家承担运费";
                    }
                }
                else
                {
                    DrabeTra.DrabeTra_fc.Show_Msg("不存在数据");
                }
                dr.Close();
            }
            #endregion
            #region 获取商家财付通信息，从数据库获取
            if (userid == 0)
            {
                DrabeTra.DrabeTra_fc.Show_Msg("获取卖家信息有误");
            }
            else
            {
                //获取卖家的财付通账号
                string sql = "Select * from YX_Onlinepayment where YX_HankName='财付通' and YX_userid=" + userid;
                System.Data.SqlClient.SqlDataReader dr = exsql.Re_dr(sql);
                if (dr.Read())
                    caifutong_user = dr["YX_CaiFuTongUser"].ToString();
                dr.Close();
                exsql.Close();

                // The key and channel come from a fixed row rather than the seller's row, so every
                // seller shares them.
                sql = "select * from YX_Onlinepayment where YX_ID=11";                     //获取数据库里的财付通密钥和渠道
                System.Data.SqlClient.SqlDataReader dr1 = exsql.Re_dr(sql);
                if (dr1.Read())
                {
                    caifutong_key = dr1["YX_CaiFuTongKey"].ToString();
                    onlinetype = dr1["YX_HankXX"].ToString();
                }
                dr1.Close();
                exsql.Close();
            }
            

            if (caifutong_user != "" && caifutong_key != "")    //设置卖家财付通信息
            {
                ma_vpay.Seller = caifutong_user;
                ma_vpay.Key = caifutong_key;
            }
            else
            {
                DrabeTra.DrabeTra_fc.Show_Msg("获取卖家信息有误");
            }
             #endregion
            ma_vpay.Chnid = onlinetype;
            // Set again outside the check, so Seller holds caifutong_user whichever branch above
            // ran.
            ma_vpay.Seller = caifutong_user; //商家财付通账号
            ma_vpay.Mch_name = title;
            // Narrows fen from long to int; Convert.ToInt32 throws OverflowException above
            // int.MaxValue.
            ma_vpay.Mch_price = Convert.ToInt32(total_fee);
            ma_vpay.Transport_fee = Convert.ToInt32(transport_fee);
            ma_vpay.Mch_desc = mch_desc;
            ma_vpay.Mch_vno = id + "";  //财付通返回时按 YX_ID 更新订单
            ma_vpay.Transport_desc = Yunfei_description;


            //生成支付链接
            string retstr = "";
            // GetPayUrl reports through its return value: on true retstr holds the URL used for
            // the redirect, on false it holds error text, which is HTML-encoded before display.
            if (!ma_vpay.GetPayUrl(ref retstr))
            {
                labErrmsg.Text = Server.HtmlEncode(retstr);
                return;
            }

            //跳转到财付通支付页面
            Response.Redirect(retstr);
        }
    }
}
