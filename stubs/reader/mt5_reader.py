"""Stand-in for the MT5 reader child process (MT5Reader.exe) and the MetaTrader 5 terminals behind it.

src/Services/ReaderService.cs runs it as reader/mt5_reader.py from the app's folder when the build
embeds no reader exe. The terminals, accounts, symbols, open trades, pending orders and closed
trades it simulates are read from terminals.json next to this file: prices drift a little, pending
orders fill, stops and take profits close trades, and commands change the state. Like real
terminals, they keep that state across a restart of the reader: it is written to reader_state.json
next to this file as it changes, and a run starts from that file when it exists (delete it to start
afresh from terminals.json).

Out (stdout): about every two seconds one snapshot line per terminal, in the JSON of Snapshot
(src/Core/Models.cs), and one {"path", "result"} line per answered command.
In (stdin): one JSON command per line (symbols, modify, close, open, size, history, release,
resume). release and resume are not answered; a line that is not a JSON object is ignored.
DORVEZA_ONLY_TERMINAL in the environment confines it to the terminal with that exe path.
"""
import json
import math
import os
import random
import re
import sys
import threading
import time

TERMINALS = os.path.join(os.path.dirname(os.path.abspath(__file__)), "terminals.json")
STATE = os.path.join(os.path.dirname(os.path.abspath(__file__)), "reader_state.json")
TICK_SECONDS = 2.0
DRIFT = 0.0002             # standard deviation of one tick's relative price move
STEP = 0.01                # volume step and smallest lot of every symbol
ORDER_KEYS = ("ticket", "symbol", "kind", "side", "volume", "price_open", "sl", "tp")
SAME_SYMBOLS = {"GOLD": "XAUUSD", "DJ30": "US30"}   # names brokers give the same symbol

lock = threading.Lock()    # one command or one tick at a time, and whole lines on stdout
next_ticket = 9000001


def emit(line):
    sys.stdout.write(json.dumps(line) + "\n")
    sys.stdout.flush()


def fail(message, **more):
    return {"ok": False, "message": message, **more}


def direction(side):
    return 1 if side == "BUY" else -1


def money(name, symbol, move, volume, at):
    """Dollars made by a price move on a volume. A USD-based pair (USDJPY) pays in its quote
    currency, which is turned into dollars at the price the move ends at."""
    value = move * volume * symbol["contract"]
    return value / at if name.upper().startswith("USD") and name.upper()[3:6] != "USD" else value


def level(spec, base, digits):
    """A {price, dist, mode} level as a price: mode "distance" puts it dist away from base.
    None or a level at 0 or below means no level (0)."""
    if not spec:
        return 0.0
    price = base + spec.get("dist", 0) if spec.get("mode") == "distance" else spec.get("price", 0)
    return round(price, digits) if price > 0 else 0.0


class Terminal:
    def __init__(self, config):
        self.path, self.data_path = config["path"], config["data_path"]
        self.account = dict(config["account"])
        self.offset = config.get("server_offset_hours", 0) * 3600
        self.symbols = config["symbols"]
        self.flags = {k: config.get(k, True) for k in ("connected", "algo_trading", "expert_allowed")}
        self.peak = config.get("peak", self.account["balance"])
        self.released_until = 0.0
        self.events, self.deals, self.history = [], config.get("deals", []), config.get("closed", [])
        if "closed" in config:  # the state an earlier run saved: its trades and orders as they were left
            self.trades, self.orders = config["trades"], config["orders"]
            return
        now = self.server_now()
        self.trades = [self.position(t, now - t["hours_ago"] * 3600) for t in config["trades"]]
        self.orders = [dict(o, magic=0, comment="") for o in config["orders"]]
        for h in config["history"]:
            closed_at = now - h["hours_ago"] * 3600
            t = self.position(h, closed_at - 3600)
            t["closed_volume"] = t["volume"]
            t["realized"] = round(self.value(t, h["price_close"], t["volume"]), 2)
            self.deals.append([closed_at, t["realized"]])
            self.record(t, h["price_close"], closed_at, h.get("reason", ""))

    def state(self):
        """Everything a later run starts from, in the form __init__ reads."""
        return {"path": self.path, "data_path": self.data_path, "server_offset_hours": self.offset / 3600,
                **self.flags, "account": self.account, "symbols": self.symbols, "peak": self.peak,
                "trades": self.trades, "orders": self.orders, "closed": self.history, "deals": self.deals}

    def server_now(self):
        return time.time() + self.offset

    def position(self, t, opened_at):
        return {**{k: t.get(k, 0) for k in ("ticket", "symbol", "side", "volume", "price_open", "sl", "tp")},
                "magic": t.get("magic", 0), "comment": t.get("comment", ""),
                "opened_at": opened_at, "realized": 0.0, "closed_volume": 0.0}

    def value(self, t, price, volume):
        """Signed dollars the trade makes on volume if it closes at price."""
        move = (price - t["price_open"]) * direction(t["side"])
        return money(t["symbol"], self.symbols[t["symbol"]], move, volume, price)

    def record(self, t, price, closed_at, reason):
        self.history.append({
            "position_id": t["ticket"], "symbol": t["symbol"], "side": t["side"],
            "volume": round(t["closed_volume"], 2), "price_open": t["price_open"], "price_close": price,
            "sl": t["sl"], "tp": t["tp"], "opened_at": t["opened_at"], "closed_at": closed_at,
            "profit": round(t["realized"], 2), "commission": 0.0, "swap": 0.0,
            "magic": t["magic"], "comment": t["comment"], "reason": reason})

    def close(self, t, volume, price, reason):
        """Closes volume of trade t at price: one deal, the closed trade in the history once
        nothing of it is left, and a close event when the terminal closed it by itself (a reason:
        "sl", "tp" or "so"); a close by command is told by its reply."""
        profit = round(self.value(t, price, volume), 2)
        now = self.server_now()
        self.account["balance"] = round(self.account["balance"] + profit, 2)
        self.deals.append([now, profit])
        t["volume"] = round(t["volume"] - volume, 2)
        t["realized"] += profit
        t["closed_volume"] += volume
        gone = t["volume"] < STEP / 2
        if gone:
            self.trades.remove(t)
            self.record(t, price, now, reason)
        if reason:
            self.events.append({"ticket": t["ticket"], "type": t["side"].lower(), "symbol": t["symbol"],
                                "reason": reason, "profit_usd": profit})
        return profit, gone

    def equity(self):
        return round(self.account["balance"] + sum(self.value(t, self.price(t), t["volume"]) for t in self.trades), 2)

    def price(self, t):
        return self.symbols[t["symbol"]]["price"]

    def tick(self):
        """Moves the prices, then fills the pending orders and closes the trades that they reach."""
        for s in self.symbols.values():
            s["price"] = round(s["price"] * math.exp(random.gauss(0, DRIFT)), s["digits"])
        for o in list(self.orders):
            # A buy limit and a sell stop fill at or below their price, the other two at or above.
            if (self.price(o) >= o["price_open"]) == ((o["side"] == "BUY") == o["kind"].endswith("Stop")):
                self.orders.remove(o)
                self.trades.append(self.position(o, self.server_now()))
        for t in list(self.trades):
            d = direction(t["side"])
            if t["sl"] > 0 and (self.price(t) - t["sl"]) * d <= 0:
                self.close(t, t["volume"], t["sl"], "sl")
            elif t["tp"] > 0 and (self.price(t) - t["tp"]) * d >= 0:
                self.close(t, t["volume"], t["tp"], "tp")
        if self.trades and self.equity() <= 0:
            for t in list(self.trades):
                self.close(t, t["volume"], self.price(t), "so")

    def snapshot(self):
        now = time.time()
        trades = []
        for t in self.trades:
            sl, tp = t["sl"], t["tp"]
            trades.append({
                "ticket": t["ticket"], "symbol": t["symbol"], "side": t["side"], "volume": t["volume"],
                "sl": sl, "sl_usd": round(self.value(t, sl, t["volume"]), 2) if sl > 0 else None,
                "tp": tp, "tp_usd": round(self.value(t, tp, t["volume"]), 2) if tp > 0 else None,
                "profit_usd": round(self.value(t, self.price(t), t["volume"]), 2),
                "price_open": t["price_open"], "price_current": self.price(t),
                "magic": t["magic"], "comment": t["comment"], "contract": self.symbols[t["symbol"]]["contract"]})
        a = self.account
        equity = self.equity()
        self.peak = max(self.peak, a["balance"], equity)
        events, self.events = self.events, []
        return {"path": self.path, "data_path": self.data_path, "time": now, "server_now": now + self.offset,
                "currency": a["currency"], "usd_known": True, "company": a["company"], "login": a["login"],
                "name": a["name"], "server": a["server"], "trade_mode": a["trade_mode"],
                "balance": a["balance"], "equity": equity, "initial": a["initial"], "peak": self.peak,
                "recent_deals": self.deals, "trades": trades,
                "orders": [{k: o[k] for k in ORDER_KEYS} for o in self.orders],
                **self.flags, "events": events}

    # ----- commands: each returns the fields of its result besides id and cmd

    def answer(self, c):
        handler = {"symbols": self.symbols_list, "modify": self.modify, "close": self.close_trade,
                   "open": self.open, "size": self.size, "history": self.closed}.get(c.get("cmd"))
        return handler(c) if handler else fail("Unknown command: %s" % c.get("cmd"))

    def blocked(self):
        if not self.flags["connected"]:
            return "MT5 is not connected to the trade server"
        if not self.flags["expert_allowed"]:
            return "The broker blocks EA trading on this account"
        return None if self.flags["algo_trading"] else "Algo Trading is off in this MT5"

    def trade(self, ticket):
        return next((t for t in self.trades if t["ticket"] == ticket), None)

    def symbols_list(self, c):
        return {"ok": True, "symbols": sorted(self.symbols)}

    def modify(self, c):
        t = self.trade(c.get("ticket"))
        if t is None:
            return fail("Position #%s not found" % c.get("ticket"), gone=True)
        if reason := self.blocked():
            return fail(reason)
        s, price, changed, notes = self.symbols[t["symbol"]], self.price(t), False, []
        for key, sign in (("sl", -1), ("tp", 1)):
            if key not in c:
                continue
            new = level(c[key], t["price_open"], s["digits"])
            # A buy's stop must stay below the price and its take profit above it; a sell's the other way.
            if new > 0 and (new - price) * direction(t["side"]) * sign <= 0:
                notes.append("%s %s not set: it is past the current price %s" % (key.upper(), new, price))
                continue
            changed, t[key] = changed or new != t[key], new
        message = "; ".join(notes) or ("" if changed else "No change needed")
        return {"ok": True, "message": message, "ticket": t["ticket"], "symbol": t["symbol"],
                "sl": t["sl"], "tp": t["tp"]}

    def close_trade(self, c):
        t = self.trade(c.get("ticket"))
        if t is None:
            return {"ok": True, "message": "Already closed", "gone": True}
        if reason := self.blocked():
            return fail(reason)
        volume = min(round(float(c.get("volume") or t["volume"]), 2), t["volume"])
        if volume < STEP:
            return fail("%s lots is below the smallest lot of %s" % (volume, STEP))
        price = self.price(t)
        profit, gone = self.close(t, volume, price, "")
        return {"ok": True, "ticket": t["ticket"], "symbol": t["symbol"], "volume": volume,
                "price": price, "profit": profit, "gone": gone}

    def resolve(self, name):
        """This terminal's spelling of a symbol: the name itself, else the one whose letters before
        a broker suffix (".r", "m", "#") are the same, with GOLD taken as XAUUSD and DJ30 as US30."""
        def root(n):
            n = re.split(r"[.#_]", n)[0].rstrip("abcdefghijklmnopqrstuvwxyz").upper()
            return SAME_SYMBOLS.get(n, n)
        return name if name in self.symbols else next((n for n in self.symbols if root(n) == root(name)), name)

    def size(self, c):
        """Works out an order from its risk or lots and its stops, without trading."""
        name = self.resolve(c.get("map") or c.get("symbol") or "")
        s = self.symbols.get(name)
        if s is None:
            return fail("%s isn't offered by %s" % (name, self.account["company"]))
        side, price, digits = c.get("side", "BUY").upper(), s["price"], s["digits"]
        d = direction(side)
        at = round(c["entry"], digits) if c.get("entry") else price
        kind = "market" if not c.get("entry") else "limit" if (at - price) * d < 0 else "stop"
        sl, tp = level(c.get("sl"), at, digits), level(c.get("tp"), at, digits)
        if sl <= 0 and c.get("require_sl"):
            return fail("A stop loss is required")
        if sl > 0 and (sl - at) * d >= 0 or tp > 0 and (tp - at) * d <= 0:
            return fail("The stop loss or take profit is on the wrong side of the entry %s" % at)
        per_lot = abs(money(name, s, at - sl, 1, sl)) if sl > 0 else 0
        if c.get("lots"):
            raw = c["lots"] * (c.get("src_contract") or s["contract"]) / s["contract"]
        elif (c.get("risk_usd") or 0) > 0 and per_lot > 0:
            raw = c["risk_usd"] / per_lot
        else:
            return fail("No lot size: set a risk per trade and a stop loss")
        volume = round(math.floor(raw / STEP + 1e-9) * STEP, 2)
        if volume < STEP:
            return fail("The lot size works out below the smallest lot of %s" % STEP)
        res = {"ok": True, "message": "", "symbol": name, "volume": volume, "price": at, "digits": digits,
               "kind": kind, "sl": sl, "tp": tp, "loss": round(per_lot * volume, 2)}
        if tp > 0:
            res["profit"] = round(abs(money(name, s, tp - at, volume, tp)), 2)
        if kind != "market":
            res["pending"] = "%s %s" % (side.capitalize(), kind.capitalize())
        return res

    def open(self, c):
        global next_ticket
        res = self.size(c)
        if not res["ok"]:
            return res
        if reason := self.blocked():
            return fail(reason)
        res["ticket"], next_ticket = next_ticket, next_ticket + 1
        t = {"ticket": res["ticket"], "symbol": res["symbol"], "side": c.get("side", "BUY").upper(),
             "volume": res["volume"], "price_open": res["price"], "sl": res["sl"], "tp": res["tp"],
             "magic": c.get("magic") or 0, "comment": c.get("comment") or ""}
        if "pending" in res:
            self.orders.append(dict(t, kind=res["pending"]))
        else:
            self.trades.append(self.position(t, self.server_now()))
        return res

    def closed(self, c):
        """Closed trades from c["from"] on, oldest first, leaving out the positions in skip."""
        skip, limit = set(c.get("skip") or []), int(c.get("limit") or 100)
        rows = sorted((h for h in self.history if h["closed_at"] >= (c.get("from") or 0)
                       and h["position_id"] not in skip), key=lambda h: h["closed_at"])
        return {"ok": True, "trades": rows[:limit], "cash": [], "more": len(rows) > limit}


def save(everything):
    """Writes the state of every terminal, also those this run is not confined to, through a
    temporary file, so that a reader stopped while writing leaves the last whole state."""
    with open(STATE + ".tmp", "w", encoding="utf-8") as f:
        json.dump({"next_ticket": next_ticket, "terminals": [t.state() for t in everything]}, f)
    os.replace(STATE + ".tmp", STATE)


def listen(terminals, everything, done):
    for line in sys.stdin:
        try:
            c = json.loads(line)
        except ValueError:
            continue
        if not isinstance(c, dict):
            continue
        path = c.get("path") or ""
        with lock:
            t = next((t for t in terminals if t.path.lower() == path.lower()), None)
            if c.get("cmd") == "release":
                if t:
                    t.released_until = time.time() + float(c.get("seconds") or 0)
            elif c.get("cmd") == "resume":
                if t:
                    t.released_until = 0.0
            else:
                res = t.answer(c) if t else fail("No MT5 terminal at %s" % path)
                emit({"path": path, "result": {"id": c.get("id"), "cmd": c.get("cmd"), "message": "", **res}})
                save(everything)
    done.set()


def main():
    global next_ticket
    with open(STATE if os.path.exists(STATE) else TERMINALS, encoding="utf-8") as f:
        saved = json.load(f)
    next_ticket = saved.get("next_ticket", next_ticket)
    everything = terminals = [Terminal(t) for t in saved["terminals"]]
    only = os.environ.get("DORVEZA_ONLY_TERMINAL")
    if only is not None:
        terminals = [t for t in terminals if t.path.lower() == only.lower()]
    done = threading.Event()
    threading.Thread(target=listen, args=(terminals, everything, done), daemon=True).start()
    while not done.is_set():
        with lock:
            for t in terminals:
                t.tick()
                if time.time() >= t.released_until:
                    emit(t.snapshot())
            save(everything)
        done.wait(TICK_SECONDS)


if __name__ == "__main__":
    main()
