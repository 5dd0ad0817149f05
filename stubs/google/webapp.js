// Stand-in Apps Script host for the Google stand-in (server.js). It is not Google's runtime: each
// request runs the deployed version's SERVER_JS files in a fresh node:vm sandbox that holds only
// the services, and the members of them, that the web app's Code calls.
'use strict';
const vm = require('vm'), crypto = require('crypto');
const {parseA1, display} = require('./sheets');

// Added to served HTML before the page's own scripts: google.script.run posts {fn, args} to this
// same /exec address and hands the answer to the success or the failure handler.
const CLIENT = `<script>window.google={script:{run:(function runner(ok,fail){return new Proxy({},{get(_,name){
if(name==='withSuccessHandler')return f=>runner(f,fail);if(name==='withFailureHandler')return f=>runner(ok,f);
return(...args)=>{fetch(location.pathname,{method:'POST',headers:{'Content-Type':'application/json'},body:JSON.stringify({fn:name,args})})
.then(r=>r.json()).then(j=>'error' in j?fail&&fail(new Error(j.error)):ok&&ok(j.value),e=>fail&&fail(e))}}})})()}};</script>`;

class HtmlOutput {
  constructor(html) { this.html = String(html); this.title = ''; }
  setTitle(title) { this.title = String(title); return this; }
}
class TextOutput {
  constructor(text) { this.text = String(text ?? ''); this.mimeType = 'text/plain'; }
  setMimeType(type) { this.mimeType = type; return this; }
}

function range(sheet, row, col, rows, cols) {
  const filled = value => Array.from({length: rows}, () => Array(cols).fill(value));
  const r = {
    getDisplayValues: () => sheet.read(row, col, rows, cols).map(vals => vals.map(display)),
    getDisplayValue: () => display(sheet.get(row, col)),
    setValues(values) {
      if (values.length !== rows || values.some(v => v.length !== cols)) throw new Error(`The number of rows or columns in the data does not match the range (${rows} x ${cols}).`);
      sheet.write(row, col, values); return r;
    },
    setValue: value => r.setValues(filled(value)),
    clearContent: () => r.setValues(filled('')),
  };
  return r;
}

function sheetApi(sheet) {
  const s = {
    getRange: (a, col, rows = 1, cols = 1) => {
      if (typeof a !== 'string') return range(sheet, a, col, rows, cols);
      const b = parseA1(a); return range(sheet, b.row, b.col, b.rows, b.cols);
    },
    getLastRow: () => sheet.lastRow(),
    getDataRange: () => range(sheet, 1, 1, Math.max(1, sheet.lastRow()), Math.max(1, sheet.lastColumn())),
    appendRow: values => { sheet.write(sheet.lastRow() + 1, 1, [values]); return s; },
    clearContents: () => { sheet.clear(); return s; },
  };
  return s;
}

// pattern letters: yyyy MM dd HH mm ss, in the given time zone
function formatDate(date, timeZone, pattern) {
  const parts = new Intl.DateTimeFormat('en-US', {timeZone, year: 'numeric', month: '2-digit', day: '2-digit', hour: '2-digit', minute: '2-digit', second: '2-digit', hourCycle: 'h23'}).formatToParts(new Date(date.getTime()));
  const p = Object.fromEntries(parts.map(x => [x.type, x.value]));
  return pattern.replace(/yyyy|MM|dd|HH|mm|ss/g, k => ({yyyy: p.year, MM: p.month, dd: p.day, HH: p.hour, mm: p.minute, ss: p.second})[k]);
}

function sandbox({files, spreadsheet, project}, execution) {
  const props = project.properties;
  const scriptProperties = {
    getProperty: key => props.has(key) ? props.get(key) : null,
    setProperty(key, value) { props.set(key, String(value)); return scriptProperties; },
    deleteAllProperties() { props.clear(); return scriptProperties; },
  };
  const context = vm.createContext({
    SpreadsheetApp: {
      getActiveSpreadsheet: () => ({
        getSheetByName: name => { const s = spreadsheet.sheet(name); return s && sheetApi(s); },
        insertSheet: name => sheetApi(spreadsheet.insert(name)),
        getSheets: () => spreadsheet.sheets.map(sheetApi),
      }),
      flush() {},
    },
    PropertiesService: {getScriptProperties: () => scriptProperties},
    // The lock is held until released or until this execution ends, as in Apps Script.
    LockService: {getScriptLock: () => ({
      tryLock: () => project.lockHolder === null || project.lockHolder === execution ? (project.lockHolder = execution, true) : false,
      releaseLock: () => { if (project.lockHolder === execution) project.lockHolder = null; },
    })},
    Utilities: {
      DigestAlgorithm: {SHA_256: 'sha256'},
      Charset: {UTF_8: 'utf8'},
      getUuid: () => crypto.randomUUID(),
      // Apps Script answers signed bytes, -128 to 127.
      computeDigest: (algorithm, value, charset = 'utf8') => [...crypto.createHash(algorithm).update(String(value), charset).digest()].map(b => b > 127 ? b - 256 : b),
      formatDate,
    },
    HtmlService: {
      createHtmlOutput: html => new HtmlOutput(html ?? ''),
      createHtmlOutputFromFile: name => {
        const f = files.find(x => x.name === name && x.type === 'HTML');
        if (!f) throw new Error(`No HTML file named ${name} was found.`);
        const at = f.source.search(/<script/i);
        return new HtmlOutput(at < 0 ? f.source + CLIENT : f.source.slice(0, at) + CLIENT + f.source.slice(at));
      },
    },
    ContentService: {createTextOutput: text => new TextOutput(text), MimeType: {JSON: 'application/json', TEXT: 'text/plain'}},
  });
  for (const f of files.filter(x => x.type === 'SERVER_JS')) vm.runInContext(f.source, context, {filename: f.name + '.gs'});
  return context;
}

function execute(app, run) {
  const execution = {};
  try { return run(sandbox(app, execution)); } finally { if (app.project.lockHolder === execution) app.project.lockHolder = null; }
}

const escapeHtml = s => s.replace(/[&<>"]/g, c => ({'&': '&amp;', '<': '&lt;', '>': '&gt;', '"': '&quot;'})[c]);

// GET: doGet(e) with e.parameter from the query; an HtmlOutput is served as HTML, a TextOutput with its MIME type.
exports.get = (app, parameter) => execute(app, g => {
  if (typeof g.doGet !== 'function') throw new Error('Script function not found: doGet');
  const out = g.doGet({parameter, queryString: new URLSearchParams(parameter).toString()});
  if (out instanceof TextOutput) return {body: out.text, type: out.mimeType + '; charset=utf-8'};
  if (!(out instanceof HtmlOutput)) throw new Error('doGet must return an HtmlOutput or a TextOutput.');
  const html = out.title ? out.html.replace(/<head[^>]*>/i, h => `${h}<title>${escapeHtml(out.title)}</title>`) : out.html;
  return {body: html, type: 'text/html; charset=utf-8'};
});

// POST from google.script.run: a top-level function by name; a name that ends with "_" is private.
exports.call = (app, fn, args) => {
  try {
    return execute(app, g => {
      if (fn.endsWith('_') || typeof g[fn] !== 'function') throw new Error('Script function not found: ' + fn);
      return {value: g[fn](...args)};
    });
  } catch (e) { return {error: e && e.message !== undefined ? String(e.message) : String(e)}; }
};
