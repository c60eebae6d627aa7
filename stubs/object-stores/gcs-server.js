// Stand-in for the Google Cloud Storage JSON API, which no package registry serves and which this
// machine cannot reach: it keeps uploaded objects in memory and serves them back, for the media
// upload and download calls that GcsTimeSegmentStore makes, and refuses any request without the
// bearer token it was started with.
// Usage: node gcs-server.js --port <n> --token <bearer token>   (listens on 127.0.0.1 only)
'use strict';
const http = require('http');

const option = (name) => {
  const index = process.argv.indexOf(name);
  return index > 0 ? process.argv[index + 1] : undefined;
};
const port = Number(option('--port') || 0);
const token = option('--token');
if (!token) {
  console.error('gcs-server: --token is required');
  process.exit(2);
}

const objects = new Map();
const upload = /^\/upload\/storage\/v1\/b\/([^/]+)\/o$/;
const download = /^\/download\/storage\/v1\/b\/([^/]+)\/o\/([^/]+)$/;

const answer = (response, status, body, type = 'application/json') => {
  response.writeHead(status, { 'Content-Type': type, 'Content-Length': Buffer.byteLength(body) });
  response.end(body);
};
const error = (response, status, message) => answer(response, status, JSON.stringify({ error: { code: status, message } }));

const server = http.createServer((request, response) => {
  const chunks = [];
  request.on('data', (chunk) => chunks.push(chunk));
  request.on('end', () => {
    if (request.headers.authorization !== `Bearer ${token}`) return error(response, 401, 'Invalid Credentials');
    const url = new URL(request.url, 'http://127.0.0.1');
    let match;
    if (request.method === 'POST' && (match = upload.exec(url.pathname))) {
      const name = url.searchParams.get('name');
      if (url.searchParams.get('uploadType') !== 'media' || !name) return error(response, 400, 'Expected uploadType=media and a name.');
      const body = Buffer.concat(chunks);
      objects.set(`${decodeURIComponent(match[1])}/${name}`, body);
      return answer(response, 200, JSON.stringify({ bucket: decodeURIComponent(match[1]), name, size: String(body.length) }));
    }
    if (request.method === 'GET' && (match = download.exec(url.pathname)) && url.searchParams.get('alt') === 'media') {
      const body = objects.get(`${decodeURIComponent(match[1])}/${decodeURIComponent(match[2])}`);
      return body ? answer(response, 200, body, 'application/octet-stream') : error(response, 404, 'No such object.');
    }
    return error(response, 404, 'Not found.');
  });
});

server.listen(port, '127.0.0.1', () => console.log(`gcs-server listening on 127.0.0.1:${server.address().port}`));
