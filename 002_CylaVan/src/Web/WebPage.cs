/*
 * Holds the single HTML page whose script drives the web player once the page loads. The script
 * first asks /api/me: a good answer builds the tab buttons and opens TV, and any other answer
 * shows the sign-in form. Every later request goes through api(), so a 401 from any call drops
 * back to the form. Every tab renders through show(), which puts a loading line in the view and
 * replaces it with the error message when the render throws. Each tab entry pairs a name with its
 * render function, and a third entry of true hides that tab's button from non-Admin accounts.
 */
namespace CylaVan.Web;

/// <summary>The web player's one page: sign-in, then the library lists, the player and the download tabs.</summary>
internal static class WebPage
{
    /// <summary>
    /// A C# raw string literal, so the markup and script need no escaping on the C# side. In the
    /// script, link() gives each anchor a random id and attaches its click handler in a setTimeout,
    /// because the anchor exists only after the caller has put the returned HTML into the page.
    /// size() divides by 1024 until the value is under 1024 or has reached TB, and shows one
    /// decimal from MB up: 1536 gives "2 KB", 1572864 gives "1.5 MB", and null or zero gives an
    /// empty cell. The Queue tab re-renders every five seconds, but only while it is still the
    /// current tab.
    /// </summary>
    public const string Html = """
<!DOCTYPE html>
<html lang="en">
<head>
<meta charset="utf-8">
<meta name="viewport" content="width=device-width, initial-scale=1">
<title>CylaVan</title>
<style>
body { font-family: system-ui, sans-serif; margin: 0; background: #1e1e1e; color: #ddd; }
header { padding: 8px 12px; background: #2b2b2b; display: flex; flex-wrap: wrap; gap: 6px; align-items: center; }
header .who { margin-left: auto; }
button { background: #3a3a3a; color: #ddd; border: 1px solid #555; padding: 4px 10px; cursor: pointer; }
button.on { background: #1565c0; }
input { background: #2b2b2b; color: #ddd; border: 1px solid #555; padding: 4px; }
main { padding: 12px; }
table { border-collapse: collapse; width: 100%; }
td, th { text-align: left; padding: 3px 8px; border-bottom: 1px solid #333; }
a { color: #64b5f6; cursor: pointer; }
.error { color: #ef5350; }
.muted { color: #888; }
video, audio { width: 100%; max-height: 60vh; background: #000; }
#login { max-width: 320px; margin: 60px auto; display: flex; flex-direction: column; gap: 8px; }
</style>
</head>
<body>
<form id="login" hidden>
  <h2>CylaVan</h2>
  <input id="user" placeholder="Username" autocomplete="username">
  <input id="pass" type="password" placeholder="Password" autocomplete="current-password">
  <label><input id="remember" type="checkbox"> Remember me</label>
  <button type="submit">Sign in</button>
  <div id="loginError" class="error"></div>
</form>
<div id="app" hidden>
  <header id="tabs">
    <span class="who"><span id="who"></span> <button id="logout">Sign out</button></span>
  </header>
  <main>
    <div id="player"></div>
    <div id="view"></div>
  </main>
</div>
<script>
const tabs = [
  ["TV", showTv], ["Movies", showMovies], ["Music", () => showGroups("/api/music", "Albums", "albumCount")],
  ["Audiobooks", () => showGroups("/api/audiobooks", "Audiobooks", "bookCount")],
  ["Books", () => showGroups("/api/books", "Books", "bookCount")],
  ["Comics", () => showGroups("/api/comics", "Series", "bookCount")],
  ["Upcoming", showUpcoming], ["Queue", showQueue], ["Search", showSearch, true]
];
const $ = id => document.getElementById(id);
const view = $("view");
let me = null;

function esc(s) { return String(s ?? "").replace(/[&<>"']/g, c => "&#" + c.charCodeAt(0) + ";"); }
function size(b) {
  if (b == null || b <= 0) return "";
  const u = ["B", "KB", "MB", "GB", "TB"]; let i = 0;
  while (b >= 1024 && i < u.length - 1) { b /= 1024; i++; }
  return b.toFixed(i > 1 ? 1 : 0) + " " + u[i];
}

async function api(url, options) {
  const r = await fetch(url, options);
  if (r.status === 401) { signedOut(); throw new Error("Sign in first."); }
  const body = r.headers.get("content-type")?.includes("json") ? await r.json() : null;
  if (!r.ok) throw new Error(body?.error ?? r.statusText);
  return body;
}
async function show(render) {
  view.innerHTML = "<p class=muted>Loading…</p>";
  try { await render(); } catch (e) { view.innerHTML = "<p class=error>" + esc(e.message) + "</p>"; }
}
function table(head, rows) {
  return "<table><tr>" + head.map(h => "<th>" + h + "</th>").join("") + "</tr>" +
    rows.map(r => "<tr>" + r.map(c => "<td>" + c + "</td>").join("") + "</tr>").join("") + "</table>";
}
function link(text, onclick) {
  const id = "l" + Math.random().toString(36).slice(2);
  setTimeout(() => { const a = $(id); if (a) a.onclick = onclick; });
  return "<a id=" + id + ">" + esc(text) + "</a>";
}
function offline(o) { return o ? " <span class=muted>(offline)</span>" : ""; }
function joinPath(folder, name) { return folder + (folder.includes("\\") ? "\\" : "/") + name; }

function play(path, name) {
  const url = "/api/file?path=" + encodeURIComponent(path);
  const audio = /\.(mp3|flac|m4a|m4b|aac|ogg|opus|wav)$/i.test(name);
  $("player").innerHTML = "<p>" + esc(name) + "</p>" + (audio ? "<audio controls autoplay></audio>" : "<video controls autoplay></video>");
  $("player").querySelector(audio ? "audio" : "video").src = url;
}

async function showTv() {
  const list = await api("/api/tv");
  view.innerHTML = table(["Series", "Seasons", "Library"],
    list.map(s => [link(s.name, () => show(() => showSeasons(s.name))) + offline(s.offline), s.seasons, esc(s.library)]));
}
async function showSeasons(name) {
  const seasons = await api("/api/tv/seasons?name=" + encodeURIComponent(name));
  view.innerHTML = "<h3>" + esc(name) + "</h3>" + seasons.map(season => "<h4>" + esc(season.name) + "</h4>" +
    table(["Episode", "Size"], season.episodes.map(e => [link(e.name, () => play(joinPath(season.path, e.name), e.name)), size(e.size)]))).join("");
}
async function showMovies() {
  const list = await api("/api/movies");
  view.innerHTML = table(["Movie", "Size", "Library"],
    list.map(m => [link(m.name, () => show(() => showFolder(m.path, m.name))) + offline(m.offline), size(m.size), esc(m.library)]));
}
async function showFolder(path, title) {
  const f = await api("/api/folder?path=" + encodeURIComponent(path));
  view.innerHTML = "<h3>" + esc(title) + "</h3>" + table(["Name", "Size"],
    f.folders.map(d => [link(d.name + "/", () => show(() => showFolder(d.path, d.name))), ""])
      .concat(f.files.map(x => [link(x.name, () => play(x.path, x.name)), size(x.size)])));
}
async function showGroups(url, countName, countProp) {
  const list = await api(url);
  view.innerHTML = table(["Name", countName, "Size", "Library"],
    list.map(g => [link(g.name, () => show(() => showFolder(g.path, g.name))) + offline(g.offline), g[countProp], esc(g.size), esc(g.library)]));
}
async function showUpcoming() {
  const list = await api("/api/upcoming");
  view.innerHTML = table(["Date", "Show", "Episode", "Title"],
    list.map(e => [esc(new Date(e.airDate).toLocaleDateString()), esc(e.showTitle), "S" + String(e.season).padStart(2, "0") + "E" + String(e.episode).padStart(2, "0"), esc(e.episodeTitle)]));
}
async function showQueue() {
  const q = await api("/api/queue");
  view.innerHTML = q.sources.map(s => "<p" + (s.ok ? ">" + esc(s.name) + ": connected" : " class=error>" + esc(s.name) + ": " + esc(s.error)) + "</p>").join("") +
    table(["Name", "Source", "State", "Progress", "Size", "Speed"],
      q.items.map(i => [esc(i.name), esc(i.source), esc(i.state), (i.progress * 100).toFixed(1) + " %", size(i.sizeBytes), i.speedBytesPerSec ? size(i.speedBytesPerSec) + "/s" : ""]));
  setTimeout(() => { if (current === "Queue") show(showQueue); }, 5000);
}
async function showSearch() {
  view.innerHTML = "<form id=sf><input id=q placeholder='Search NZBs' size=40> <button>Search</button></form><div id=results></div>";
  $("sf").onsubmit = async ev => {
    ev.preventDefault();
    $("results").innerHTML = "<p class=muted>Searching…</p>";
    try {
      const list = await api("/api/search?q=" + encodeURIComponent($("q").value));
      $("results").innerHTML = table(["Title", "Size", "Source", ""],
        list.map(r => [esc(r.title), esc(r.size), esc(r.source), link("Queue", () => queueNzb(r))]));
    } catch (e) { $("results").innerHTML = "<p class=error>" + esc(e.message) + "</p>"; }
  };
}
async function queueNzb(r) {
  try {
    await api("/api/nzb/queue", { method: "POST", headers: { "Content-Type": "application/json" }, body: JSON.stringify({ id: r.id, name: r.title }) });
    alert("Queued: " + r.title);
  } catch (e) { alert(e.message); }
}

let current = null;
function openTab(name) {
  current = name;
  document.querySelectorAll("#tabs button[data-tab]").forEach(b => b.classList.toggle("on", b.dataset.tab === name));
  show(tabs.find(t => t[0] === name)[1]);
}
function signedIn(who) {
  me = who;
  $("login").hidden = true; $("app").hidden = false;
  $("who").textContent = who.username + " (" + who.role + ")" + (who.meetsPasswordPolicy ? "" : " – please ask an Admin to reset your password");
  document.querySelectorAll("#tabs button[data-tab]").forEach(b => b.remove());
  for (const [name, , adminOnly] of tabs) {
    if (adminOnly && who.role !== "Admin") continue;
    const b = document.createElement("button");
    b.textContent = name; b.dataset.tab = name; b.onclick = () => openTab(name);
    $("tabs").insertBefore(b, $("tabs").lastElementChild);
  }
  openTab("TV");
}
function signedOut() {
  me = null; current = null;
  $("app").hidden = true; $("login").hidden = false; $("player").innerHTML = "";
}
$("login").onsubmit = async ev => {
  ev.preventDefault();
  $("loginError").textContent = "";
  const r = await fetch("/api/login", { method: "POST", headers: { "Content-Type": "application/json" },
    body: JSON.stringify({ username: $("user").value, password: $("pass").value, remember: $("remember").checked }) });
  const body = await r.json();
  $("pass").value = "";
  if (r.ok) signedIn(body); else $("loginError").textContent = body.error;
};
$("logout").onclick = async () => { await fetch("/api/logout", { method: "POST" }); signedOut(); };
fetch("/api/me").then(r => r.ok ? r.json().then(signedIn) : signedOut());
</script>
</body>
</html>
""";
}
