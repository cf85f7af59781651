import hashlib, re, sqlite3, time
from urllib.parse import parse_qsl, urlencode, urlsplit

import pytest, requests

SITE = "http://127.0.0.1:8080/"
KEY = "platformkey"


@pytest.fixture(scope="module")
def db():
    for _ in range(120):
        try:
            if requests.get(SITE + "payshow.aspx", timeout=60).ok:
                break
        except requests.ConnectionError:
            pass
        time.sleep(1)
    db = sqlite3.connect("data/shop.db", isolation_level=None)
    db.executescript("""
        insert or replace into YX_Onlinepayment values (11, 0, '财付通', '1234567890', '', 'platformkey');
        insert or replace into YX_Onlinepayment values (20, 7, '财付通', '', 'seller@qq.com', '');
        insert or replace into YX_Product values (3, '茶叶礼盒', 2);
        insert or replace into YX_OrderForm values (5, 7, 128.5, 10, 20261213001, 3, 1);
        delete from YX_OrderForm where YX_ID = 404;
    """)
    return db


def sign(params):
    text = "&".join(f"{k}={v}" for k, v in sorted(params.items()) if v != "" and k != "sign") + "&key=" + KEY
    return hashlib.md5(text.encode()).hexdigest().upper()


def pay(order_id):
    url = SITE + f"Md5Pay.aspx?type=1&id={order_id}"
    form = dict(re.findall(r'name="(__\w+)" id="\w+" value="([^"]*)"', requests.get(url).text), btPay="财付通付款")
    return requests.post(url, data=form, allow_redirects=False)


def tenpay_calls(page, vno, retcode=0, status=3, good_sign=True):
    params = dict(attach="", buyer_id="10001", cft_tid="1234567890201612130001", chnid="1234567890", cmdno="12",
                  mch_vno=vno, retcode=retcode, seller="seller@qq.com", status=status, total_fee="12850",
                  trade_price="11850", transport_fee="1000", version="2")
    params["sign"] = sign(params) if good_sign else "0" * 32
    return requests.get(SITE + page + "?" + urlencode(params)).text


def order_state(db):
    return db.execute("select YX_OrderStart from YX_OrderForm where YX_ID = 5").fetchone()[0]


def test_pay_redirects_to_gateway_with_signed_order(db):
    answer = pay(5)
    assert answer.status_code == 302
    url = urlsplit(answer.headers["Location"])
    assert url.netloc + url.path == "www.tenpay.com/cgi-bin/med/show_opentrans.cgi"
    params = dict(parse_qsl(url.query))
    assert params["sign"] == sign(params)
    assert (params["seller"], params["chnid"], params["mch_price"], params["transport_fee"], params["mch_name"]) == \
        ("seller@qq.com", "1234567890", "12850", "1000", "茶叶礼盒")
    assert params["mch_returl"] == SITE + "paynotify.aspx" and params["show_url"] == SITE + "payshow.aspx"


def test_pay_for_unknown_order_shows_error(db):
    answer = pay(404)
    assert answer.status_code == 200
    assert re.search(r'<span id="labErrmsg">缺少参数：\w+</span>', answer.text)


def paid_order(db):
    vno = dict(parse_qsl(urlsplit(pay(5).headers["Location"]).query))["mch_vno"]
    db.execute("update YX_OrderForm set YX_OrderStart = 1 where YX_ID = 5")
    return vno


def test_notify_sets_state_of_the_order_paid(db):
    vno = paid_order(db)
    assert "retcode:" not in tenpay_calls("paynotify.aspx", vno, good_sign=False)
    assert order_state(db) == 1
    assert tenpay_calls("paynotify.aspx", vno).startswith("retcode:0<br/>status:3<br/>")
    assert order_state(db) == 2


def test_return_page_shows_each_outcome(db):
    vno = paid_order(db)
    assert tenpay_calls("payshow.aspx", vno, good_sign=False).startswith("认证签名失败")
    assert tenpay_calls("payshow.aspx", vno, retcode=1).startswith("支付失败")
    assert tenpay_calls("payshow.aspx", vno, status=4).startswith("异常错误")
    assert order_state(db) == 1
    assert tenpay_calls("payshow.aspx", vno).startswith("支付成功")
    assert order_state(db) == 2
