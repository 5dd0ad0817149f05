// Stand-in for Google Sheets' data, used by the Google stand-in (server.js) and its Apps Script
// host (webapp.js). It is not Google: each spreadsheet is a list of sheets whose cells live in memory.
'use strict';

const column = letters => [...letters.toUpperCase()].reduce((n, c) => n * 26 + c.charCodeAt(0) - 64, 0);

// "K2", "A2:H100" or "상태!A1:H7" gives the sheet name (or null) and the 1-based cell block.
function parseA1(a1) {
  const bang = a1.lastIndexOf('!'), sheet = bang < 0 ? null : a1.slice(0, bang).replace(/^'(.*)'$/, '$1');
  const m = /^([A-Z]+)(\d+)(?::([A-Z]+)(\d+))?$/i.exec(a1.slice(bang + 1));
  if (!m) throw new Error('Unable to parse range: ' + a1);
  const r1 = +m[2], c1 = column(m[1]), r2 = m[4] ? +m[4] : r1, c2 = m[3] ? column(m[3]) : c1;
  return {sheet, row: Math.min(r1, r2), col: Math.min(c1, c2), rows: Math.abs(r2 - r1) + 1, cols: Math.abs(c2 - c1) + 1};
}

// The text a cell shows: an empty cell shows "".
const display = v => v == null ? '' : typeof v === 'boolean' ? (v ? 'TRUE' : 'FALSE') : String(v);
const empty = v => v == null || v === '';

class Sheet {
  constructor(title) { this.title = title; this.cells = []; }
  get(r, c) { return (this.cells[r - 1] || [])[c - 1]; }
  write(row, col, values) { values.forEach((vals, i) => vals.forEach((v, j) => { (this.cells[row + i - 1] ||= [])[col + j - 1] = v; })); }
  read(row, col, rows, cols) { return Array.from({length: rows}, (_, i) => Array.from({length: cols}, (_, j) => this.get(row + i, col + j))); }
  lastRow() { let r = this.cells.length; while (r > 0 && !(this.cells[r - 1] || []).some(v => !empty(v))) r--; return r; }
  lastColumn() { return Math.max(0, ...this.cells.map(row => { let c = (row || []).length; while (c > 0 && empty(row[c - 1])) c--; return c; })); }
  clear() { this.cells = []; }
}

class Spreadsheet {
  constructor(id, title, sheetTitles) { this.id = id; this.title = title; this.sheets = sheetTitles.map(t => new Sheet(t)); }
  sheet(title) { return this.sheets.find(s => s.title === title) || null; }
  insert(title) {
    if (this.sheet(title)) throw new Error(`A sheet with the name "${title}" already exists.`);
    const s = new Sheet(title); this.sheets.push(s); return s;
  }
}

module.exports = {parseA1, display, Spreadsheet};
