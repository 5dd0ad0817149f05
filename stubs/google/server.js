// Stand-in for Google's sign-in, Sheets API and Apps Script API, so the installer can run on a
// machine that cannot reach Google. It is not Google: one server on 127.0.0.1, all state in memory,
// each Google address https://HOST/PATH served under /HOST/PATH (the installer's GOOGLE_BASE_URL).
// Usage: node server.js PORT [--deny]. Port 0 takes a free port; the base URL is printed either way.
// With --deny the sign-in page refuses consent. GET / shows all that it holds, as JSON.
'use strict';
const http = require('http'), crypto = require('crypto');
const {parseA1, display, Spreadsheet} = require('./sheets');
const webapp = require('./webapp');

const port = Number(process.argv[2] || 8765), deny = process.argv.includes('--deny');
const codes = new Map(), refreshTokens = new Set(), accessTokens = new Set();
const spreadsheets = new Map(), projects = new Map(), deployments = new Map();
const newId = () => crypto.randomBytes(18).toString('base64url');
const STATUS = {400: 'INVALID_ARGUMENT', 401: 'UNAUTHENTICATED', 404: 'NOT_FOUND', 500: 'INTERNAL'};

class HttpError extends Error { constructor(code, message) { super(message); this.code = code; } }
const fail = (code, message) => { throw new HttpError(code, message); };
const found = (map, id, what) => map.get(id) || fail(404, `${what} not found: ${id}`);

function send(res, code, body, type = 'application/json; charset=utf-8') {
  const bytes = Buffer.from(typeof body === 'string' ? body : JSON.stringify(body));
  res.writeHead(code, {'Content-Type': type, 'Content-Length': bytes.length}); res.end(bytes);
}

// The consent page approves at once (or, with --deny, refuses) and redirects back with the state.
function authorize(q, res) {
  const to = new URL(q.get('redirect_uri') || fail(400, 'redirect_uri is missing'));
  if (deny) to.searchParams.set('error', 'access_denied');
  else { const code = newId(); codes.set(code, to.href); to.searchParams.set('code', code); }
  if (q.has('state')) to.searchParams.set('state', q.get('state'));
  res.writeHead(302, {Location: to.href}); res.end();
}

function issueToken(withRefresh) {
  const t = {access_token: newId(), expires_in: 3600, token_type: 'Bearer'};
  accessTokens.add(t.access_token);
  if (withRefresh) { t.refresh_token = newId(); refreshTokens.add(t.refresh_token); }
  return t;
}

// A code is good once, and only with the redirect_uri it was issued for.
function token(form, res) {
  const grant = form.get('grant_type'), code = form.get('code'), redirect = codes.get(code);
  if (grant === 'authorization_code' && redirect && codes.delete(code) && redirect === form.get('redirect_uri')) return send(res, 200, issueToken(true));
  if (grant === 'refresh_token' && refreshTokens.has(form.get('refresh_token'))) return send(res, 200, issueToken(false));
  send(res, 400, {error: 'invalid_grant'});
}

// USER_ENTERED reads a value as Sheets would if it were typed in: text that is a number becomes one.
const asTyped = v => typeof v === 'string' && /^\s*[+-]?(\d+\.?\d*|\.\d+)([eE][+-]?\d+)?\s*$/.test(v) ? Number(v) : v;

function writeValues(ss, range, option, body) {
  if (option !== 'RAW' && option !== 'USER_ENTERED') fail(400, 'valueInputOption must be RAW or USER_ENTERED');
  const a1 = parseA1(range), sheet = ss.sheet(a1.sheet ?? ss.sheets[0].title) || fail(400, 'Unable to parse range: ' + range);
  const values = body.values || [];
  if (values.length > a1.rows || values.some(r => r.length > a1.cols)) fail(400, `Requested writing within range [${range}], but tried writing more data than the range holds.`);
  sheet.write(a1.row, a1.col, values.map(r => r.map(v => option === 'USER_ENTERED' ? asTyped(v) : v)));
  return {spreadsheetId: ss.id, updatedRange: range, updatedRows: values.length, updatedColumns: Math.max(0, ...values.map(r => r.length))};
}

function describe(d, base) {
  const p = projects.get(d.scriptId), files = p.versions[d.versionNumber - 1];
  const manifest = files.find(f => f.name === d.manifestFileName && f.type === 'JSON');
  const app = manifest && JSON.parse(manifest.source).webapp;
  const entryPoints = app ? [{entryPointType: 'WEB_APP', webApp: {url: `${base}/script.google.com/macros/s/${d.deploymentId}/exec`, entryPointConfig: app}}] : [];
  return {deploymentId: d.deploymentId, deploymentConfig: {scriptId: d.scriptId, versionNumber: d.versionNumber, manifestFileName: d.manifestFileName, description: d.description}, entryPoints};
}

// The Sheets and Apps Script API calls that the installer makes, each [method, host, path pattern, handler].
const api = [
  ['POST', 'sheets.googleapis.com', /^\/v4\/spreadsheets$/, (m, body) => {
    const titles = (body.sheets || []).map(s => s.properties?.title).filter(Boolean);
    const ss = new Spreadsheet(newId(), body.properties?.title || '제목 없는 스프레드시트', titles.length ? titles : ['Sheet1']);
    spreadsheets.set(ss.id, ss);
    return {spreadsheetId: ss.id, properties: {title: ss.title}, sheets: ss.sheets.map((s, i) => ({properties: {sheetId: i, title: s.title, index: i}}))};
  }],
  ['PUT', 'sheets.googleapis.com', /^\/v4\/spreadsheets\/([^/]+)\/values\/([^/]+)$/, (m, body, q) =>
    writeValues(found(spreadsheets, m[1], 'Spreadsheet'), decodeURIComponent(m[2]), q.get('valueInputOption'), body)],
  ['POST', 'script.googleapis.com', /^\/v1\/projects$/, (m, body) => {
    if (body.parentId) found(spreadsheets, body.parentId, 'Parent file');
    const p = {scriptId: newId(), title: body.title, parentId: body.parentId, files: [], versions: [], properties: new Map(), lockHolder: null};
    projects.set(p.scriptId, p);
    return {scriptId: p.scriptId, title: p.title, parentId: p.parentId};
  }],
  ['PUT', 'script.googleapis.com', /^\/v1\/projects\/([^/]+)\/content$/, (m, body) => {
    const p = found(projects, m[1], 'Project');
    p.files = (body.files || []).map(({name, type, source}) => ({name, type, source}));
    return {scriptId: p.scriptId, files: p.files};
  }],
  ['POST', 'script.googleapis.com', /^\/v1\/projects\/([^/]+)\/versions$/, (m, body) => {
    const p = found(projects, m[1], 'Project');
    p.versions.push(p.files.map(f => ({...f})));
    return {scriptId: p.scriptId, versionNumber: p.versions.length, description: body.description};
  }],
  ['POST', 'script.googleapis.com', /^\/v1\/projects\/([^/]+)\/deployments$/, (m, body, q, base) => {
    const p = found(projects, m[1], 'Project');
    if (!p.versions[body.versionNumber - 1]) fail(400, 'Version not found: ' + body.versionNumber);
    const d = {deploymentId: newId(), scriptId: p.scriptId, versionNumber: body.versionNumber, manifestFileName: body.manifestFileName || 'appsscript', description: body.description};
    deployments.set(d.deploymentId, d);
    return describe(d, base);
  }],
  ['GET', 'script.googleapis.com', /^\/v1\/projects\/([^/]+)\/deployments\/([^/]+)$/, (m, body, q, base) => {
    const d = found(deployments, m[2], 'Deployment');
    return d.scriptId === m[1] ? describe(d, base) : fail(404, 'Deployment not found: ' + m[2]);
  }],
];

// GET / shows what the stand-in holds: each spreadsheet's cells as displayed, each project and deployment.
const held = () => ({
  spreadsheets: [...spreadsheets.values()].map(ss => ({spreadsheetId: ss.id, title: ss.title,
    sheets: Object.fromEntries(ss.sheets.map(s => [s.title, s.read(1, 1, s.lastRow(), s.lastColumn()).map(r => r.map(display))]))})),
  projects: [...projects.values()].map(p => ({scriptId: p.scriptId, title: p.title, parentId: p.parentId,
    files: p.files.map(f => ({name: f.name, type: f.type})), versions: p.versions.length, properties: Object.fromEntries(p.properties)})),
  deployments: [...deployments.values()],
});

// The deployed web app: GET runs doGet, POST runs a google.script.run call.
function serveWebApp(deploymentId, req, q, text, res) {
  const d = found(deployments, deploymentId, 'Deployment'), p = projects.get(d.scriptId);
  const app = {files: p.versions[d.versionNumber - 1], spreadsheet: spreadsheets.get(p.parentId), project: p};
  if (req.method === 'POST') {
    const {fn, args} = JSON.parse(text || '{}');
    return send(res, 200, webapp.call(app, String(fn), Array.isArray(args) ? args : []));
  }
  const out = webapp.get(app, Object.fromEntries(q));
  send(res, 200, out.body, out.type);
}

http.createServer((req, res) => {
  const chunks = [];
  req.on('data', c => chunks.push(c)).on('end', () => {
    try {
      const url = new URL(req.url, 'http://127.0.0.1'), q = url.searchParams, text = Buffer.concat(chunks).toString('utf8');
      const [, host, ...rest] = url.pathname.split('/'), path = '/' + rest.join('/');
      if (url.pathname === '/' && req.method === 'GET') return send(res, 200, held());
      if (host === 'accounts.google.com' && path === '/o/oauth2/v2/auth') return authorize(q, res);
      if (host === 'oauth2.googleapis.com' && path === '/token' && req.method === 'POST') return token(new URLSearchParams(text), res);
      const exec = host === 'script.google.com' && /^\/macros\/s\/([^/]+)\/exec$/.exec(path);
      if (exec) return serveWebApp(exec[1], req, q, text, res);
      const route = api.find(([method, h, pattern]) => method === req.method && h === host && pattern.test(path));
      if (!route) fail(404, `No such method: ${req.method} ${url.pathname}`);
      const bearer = /^Bearer (.+)$/.exec(req.headers.authorization || '');
      if (!bearer || !accessTokens.has(bearer[1])) fail(401, 'Request is missing a valid access token.');
      send(res, 200, route[3](route[2].exec(path), text ? JSON.parse(text) : {}, q, 'http://' + req.headers.host));
    } catch (e) {
      const code = e.code in STATUS ? e.code : e instanceof SyntaxError ? 400 : 500;
      send(res, code, {error: {code, message: e.message, status: STATUS[code]}});
    }
  });
}).listen(port, '127.0.0.1', function () { console.log(`http://127.0.0.1:${this.address().port}`); });
