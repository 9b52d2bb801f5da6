// Stand-in for the material and report API, which cannot be reached here. It serves the categories
// and materials of catalog.json with their media files from media/, answers relative media paths
// with its own address, and records posted material events and client error reports, which a GET on
// the same route lists. Usage: node material-api.js PORT (0 takes any free port); it prints its address.
const http = require('http');
const fs = require('fs');
const path = require('path');

const catalog = JSON.parse(fs.readFileSync(path.join(__dirname, 'catalog.json'), 'utf8'));
const mediaTypes = { '.jpg': 'image/jpeg', '.png': 'image/png', '.webp': 'image/webp', '.mp4': 'video/mp4', '.mov': 'video/quicktime' };
const itemFields = ['id', 'title', 'category', 'imageUrl', 'thumbUrl', 'type', 'resolution', 'fileUrl', 'videoUrl', 'downloadUrl', 'adCallbackUrl', 'jumpUrl'];
const records = { 'material-events': [], 'client-errors': [] };
let origin = '';

function send(res, status, body, type = 'application/json; charset=utf-8') {
  const data = Buffer.isBuffer(body) ? body : Buffer.from(JSON.stringify(body));
  res.writeHead(status, { 'Content-Type': type, 'Content-Length': data.length });
  res.end(data);
}

// Every field is present; a relative media path becomes an address on this server.
function present(item) {
  return Object.fromEntries(itemFields.map(field => {
    const value = item[field] ?? '';
    return [field, field.endsWith('Url') && value.startsWith('/') ? origin + value : value];
  }));
}

function materials(query) {
  const categoryId = query.get('categoryId');
  const keyword = (query.get('keyword') || '').toLowerCase();
  const type = query.get('type');
  const list = catalog.materials.filter(item =>
    (!categoryId || item.category === categoryId) &&
    (!keyword || item.title.toLowerCase().includes(keyword)) &&
    (!type || item.type === type));
  const page = Math.max(1, parseInt(query.get('page'), 10) || 1);
  const pageSize = Math.max(1, parseInt(query.get('pageSize'), 10) || 8);
  return { list: list.slice((page - 1) * pageSize, page * pageSize).map(present), total: list.length, currentPage: page, pageSize };
}

function readJson(req) {
  return new Promise((resolve, reject) => {
    const chunks = [];
    req.on('data', chunk => chunks.push(chunk));
    req.on('end', () => { try { resolve(JSON.parse(Buffer.concat(chunks).toString('utf8'))); } catch (error) { reject(error); } });
    req.on('error', reject);
  });
}

const server = http.createServer(async (req, res) => {
  const url = new URL(req.url, origin);
  const route = url.pathname.replace(/^\/+|\/+$/g, '');
  if (req.method === 'GET' && route === 'material-categories') return send(res, 200, catalog.categories);
  if (req.method === 'GET' && route === 'materials') return send(res, 200, materials(url.searchParams));
  if (route in records && req.method === 'GET') return send(res, 200, records[route]);
  if (route in records && req.method === 'POST') {
    try { records[route].push(await readJson(req)); } catch { return send(res, 400, { error: 'invalid JSON' }); }
    return send(res, 201, { ok: true });
  }
  if (req.method === 'GET' && route.startsWith('media/')) {
    const name = path.basename(route);
    const file = path.join(__dirname, 'media', name);
    // Protected media are answered only to a browser, as a CDN that checks the User-Agent does.
    if (name.startsWith('protected-') && !/Mozilla\//.test(req.headers['user-agent'] || '')) return send(res, 403, { error: 'forbidden' });
    if (fs.existsSync(file)) return send(res, 200, fs.readFileSync(file), mediaTypes[path.extname(name)] || 'application/octet-stream');
  }
  send(res, 404, { error: 'not found' });
});

server.listen(Number(process.argv[2] || 0), '127.0.0.1', () => {
  origin = `http://127.0.0.1:${server.address().port}`;
  console.log(origin);
});
