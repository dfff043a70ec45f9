// Runs the script of FPS-Vergleich.html, without its page, on small CSVs.
const test = require("node:test"), assert = require("node:assert"), fs = require("fs"), vm = require("vm");
const html = fs.readFileSync(__dirname + "/../SeldeVo/files/FPS-Vergleich.html", "utf8");
const page = {};
vm.runInNewContext(html.match(/<script>([\s\S]*)<\/script>/)[1], page);

test("average FPS and 1% low from a PresentMon CSV", () => {
  const rows = ["Application,MsInPresentAPI,MsBetweenPresents"];
  for (let i = 0; i < 199; i++) rows.push("game.exe,1," + (i < 197 ? 10 : 40));
  const s = page.stats(page.frameTimes(rows.join("\r\n")));
  assert.strictEqual(s.avg.toFixed(3), (1000 * 199 / (197 * 10 + 80)).toFixed(3));
  assert.strictEqual(s.low, 25);
});

test("an unusable CSV gives a message", () => {
  assert.throws(() => page.stats(page.frameTimes("frame,ms\nA,B\n")), /Keine Frametimes/);
  assert.throws(() => page.stats(page.frameTimes("")), /Keine Frametimes/);
});
