// Stand-in for the TalvoVex licence/activation service, used because the real service can't be
// had here. It ALWAYS REFUSES: it never answers active and never issues or accepts a key.
// Usage: node server.js <key.pem> <cert.pem>   (port from LICENSE_STUB_PORT, default 43190)
'use strict';
const https = require('https');
const fs = require('fs');

const port = Number(process.env.LICENSE_STUB_PORT || 43190);
const [keyFile, certFile] = process.argv.slice(2);
if (!keyFile || !certFile) { console.error('usage: node server.js <key.pem> <cert.pem>'); process.exit(2); }

function reply(res, status, body) {
  const text = JSON.stringify(body);
  res.writeHead(status, { 'Content-Type': 'application/json; charset=utf-8', 'Content-Length': Buffer.byteLength(text) });
  res.end(text);
}

https.createServer({ key: fs.readFileSync(keyFile), cert: fs.readFileSync(certFile) }, (req, res) => {
  const path = req.url.split('?')[0];
  if (path !== '/v1/activation') { console.log(`${req.method} ${path} -> 404`); return reply(res, 404, { active: false, code: 'not_found' }); }
  if (req.method !== 'POST') { console.log(`${req.method} ${path} -> 400`); return reply(res, 400, { active: false, code: 'invalid' }); }
  let size = 0; const chunks = [];
  req.on('error', () => {});
  req.on('data', (c) => { size += c.length; if (size <= 65536) chunks.push(c); });
  req.on('end', () => {
    let msg = null;
    if (size <= 65536) try { msg = JSON.parse(Buffer.concat(chunks).toString('utf8')); } catch (e) { msg = null; }
    const action = msg && typeof msg === 'object' && !Array.isArray(msg) ? msg.action : undefined;
    if ((action !== 'verify' && action !== 'trial') || typeof msg.key !== 'string') { console.log(`POST ${path} malformed -> 400`); return reply(res, 400, { active: false, code: 'invalid' }); }
    console.log(`POST ${path} action=${action} -> refused`);
    reply(res, 200, { active: false, code: action === 'trial' ? 'trial_unavailable' : 'invalid' });
  });
}).listen(port, '127.0.0.1', () => console.log(`licence stand-in (always refuses) on https://localhost:${port}/v1/activation`));
