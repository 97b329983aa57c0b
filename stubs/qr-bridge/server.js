// Stand-in for the Cloud QR sharing bridge, used because the real bridge can't be had here.
// Serves GET /status, POST /share and GET /s/<id> on 127.0.0.1 for TalvoVex's QR sharing.
'use strict';
const http = require('http');
const crypto = require('crypto');
const fs = require('fs');
const path = require('path');
const QRCode = require('qrcode');

const PORT = process.env.QR_BRIDGE_PORT ? Number(process.env.QR_BRIDGE_PORT) : 43188;
const TOKEN = process.env.QR_BRIDGE_TOKEN || crypto.randomBytes(24).toString('hex');
const DIR = process.env.QR_BRIDGE_DIR || null;
const MAX_BYTES = 50 * 1024 * 1024;
const LIFETIME_MS = 24 * 60 * 60 * 1000;
const TYPES = new Set(['image/png', 'image/jpeg', 'image/gif', 'video/webm']);
const memory = new Map(); // id -> { type, time, bytes } when no QR_BRIDGE_DIR is set

const digest = (s) => crypto.createHash('sha256').update(String(s)).digest();
function authorized(req) {
  const m = /^Bearer\s+(.+)$/i.exec(req.headers.authorization || '');
  return !!m && crypto.timingSafeEqual(digest(m[1].trim()), digest(TOKEN));
}
function json(res, status, body, extra) {
  res.writeHead(status, Object.assign({ 'Content-Type': 'application/json', 'Cache-Control': 'no-store' }, extra));
  res.end(JSON.stringify(body));
}

function save(id, type, bytes) {
  const time = Date.now();
  if (!DIR) return memory.set(id, { type, time, bytes });
  fs.writeFileSync(path.join(DIR, id + '.bin'), bytes);
  fs.writeFileSync(path.join(DIR, id + '.json'), JSON.stringify({ type, time }));
}
function load(id) {
  if (!DIR) return memory.get(id) || null;
  try {
    const meta = JSON.parse(fs.readFileSync(path.join(DIR, id + '.json'), 'utf8'));
    return Object.assign(meta, { bytes: fs.readFileSync(path.join(DIR, id + '.bin')) });
  } catch { return null; }
}

function share(req, res) {
  if (!authorized(req)) return json(res, 401, { error: 'unauthorized' });
  const type = String(req.headers['content-type'] || '').split(';')[0].trim().toLowerCase();
  if (!TYPES.has(type)) return json(res, 415, { error: 'unsupported content type' });
  const tooLarge = () => json(res, 413, { error: 'upload larger than 50 MB' }, { Connection: 'close' });
  if (Number(req.headers['content-length'] || 0) > MAX_BYTES) { tooLarge(); return req.resume(); }
  const chunks = []; let size = 0; let failed = false;
  req.on('data', (chunk) => {
    if (failed) return;
    size += chunk.length;
    if (size > MAX_BYTES) { failed = true; chunks.length = 0; tooLarge(); } else chunks.push(chunk);
  });
  req.on('end', async () => {
    if (failed) return;
    if (size === 0) return json(res, 400, { error: 'empty upload' });
    try {
      const id = crypto.randomBytes(16).toString('hex');
      save(id, type, Buffer.concat(chunks, size));
      const url = `http://127.0.0.1:${server.address().port}/s/${id}`;
      json(res, 200, { url, qrDataUrl: await QRCode.toDataURL(url) });
    } catch (e) { console.error(e); json(res, 500, { error: 'could not store upload' }); }
  });
}

const server = http.createServer((req, res) => {
  const url = new URL(req.url, 'http://127.0.0.1');
  if (req.method === 'GET' && url.pathname === '/status') {
    return authorized(req) ? json(res, 200, { connected: true }) : json(res, 401, { connected: false });
  }
  if (req.method === 'POST' && url.pathname === '/share') return share(req, res);
  const m = /^\/s\/([0-9a-f]{32})$/.exec(url.pathname);
  const item = req.method === 'GET' && m ? load(m[1]) : null;
  if (item && Date.now() - item.time < LIFETIME_MS) {
    res.writeHead(200, { 'Content-Type': item.type, 'Content-Length': item.bytes.length });
    return res.end(item.bytes);
  }
  json(res, 404, { error: 'not found' });
});

// Drop expired in-memory uploads hourly so a long-running stand-in does not grow without bound.
setInterval(() => { for (const [id, v] of memory) if (Date.now() - v.time >= LIFETIME_MS) memory.delete(id); },
  60 * 60 * 1000).unref();

if (DIR) fs.mkdirSync(DIR, { recursive: true });
server.listen(PORT, '127.0.0.1', () => {
  if (process.env.QR_BRIDGE_TOKEN_FILE) fs.writeFileSync(process.env.QR_BRIDGE_TOKEN_FILE, TOKEN + '\n', { mode: 0o600 });
  console.log(`QR bridge stand-in listening on http://127.0.0.1:${server.address().port}`);
  console.log(`Token: ${TOKEN}`);
});
