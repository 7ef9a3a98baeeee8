// Stand-in for the cloud print service, its tus upload server and its sign-in service, which cannot
// be had here. One HTTP server on 127.0.0.1:18500 (CLOUD_PORT) serves what the print service calls:
// the config, a sign-in endpoint that signs tokens, the print-job API under /api/3.0/, events under
// /api/1.0/, the header parser and tus uploads under /files/. Queues, devices and the print policy
// come from fixtures.json; print jobs live in memory; the RSA key and the uploads are kept in data/.
import fs from 'node:fs';
import http from 'node:http';
import crypto from 'node:crypto';
import path from 'node:path';
import { fileURLToPath } from 'node:url';
import jwt from 'jsonwebtoken';
import { Server } from '@tus/server';
import { FileStore } from '@tus/file-store';

const here = path.dirname(fileURLToPath(import.meta.url));
const port = Number(process.env.CLOUD_PORT || 18500);
const base = `http://127.0.0.1:${port}`;
const dataDir = path.join(here, 'data');
fs.mkdirSync(path.join(dataDir, 'uploads'), { recursive: true });

// The signing key is made once and kept, so tokens and the service's cached public key stay valid.
const keyFile = path.join(dataDir, 'key.pem');
if (!fs.existsSync(keyFile)) {
  const { privateKey } = crypto.generateKeyPairSync('rsa', { modulusLength: 2048 });
  fs.writeFileSync(keyFile, privateKey.export({ type: 'pkcs8', format: 'pem' }));
}
const privateKey = fs.readFileSync(keyFile, 'utf8');
const publicKey = crypto.createPublicKey(privateKey).export({ type: 'spki', format: 'pem' });

const fixtures = JSON.parse(fs.readFileSync(path.join(here, 'fixtures.json'), 'utf8'));
const printJobs = new Map();
let lastPrintJobId = 0;
let lastEventId = 0;

const device = (id) => fixtures.devices.find((d) => d.id === id) ?? null;
const queue = (id) => {
  const q = fixtures.queues.find((q) => q.id === id);
  if (!q) return null;
  const printPolicy = fixtures.policies.find((p) => p.id === q.printPolicy) ?? null;
  return { ...q, printPolicy };
};
const idOf = (iri) => (iri ? Number(String(iri).split('/').pop()) : null);

// The state a print job takes on each event of CloudPrintJobEvent.
const transitions = {
  approve: 'queued', create: 'initial', processing_skip: 'ready_for_printing', processing_start: 'processing',
  processing_success: 'ready_for_printing', processing_error: 'error', preprocess: 'processing', error: 'error',
  start: 'printing', transmit: 'transmitting', transmit_success: 'transmitted', delete: 'deleted', success: 'finished',
  cancel: 'queued', suspend: 'suspended', resume: 'queued', reset: 'queued', upload: 'uploading',
  upload_success: 'ready_for_printing', start_print: 'printing', request_transmission: 'transmission_requested',
  route_through_cloud: 'uploading',
};

function verify(header) {
  const match = /^Bearer (.+)$/.exec(header ?? '');
  if (!match) return null;
  try {
    return jwt.verify(match[1], publicKey, { algorithms: ['RS256'] });
  } catch {
    return null;
  }
}

// Print settings from the leading lines of a PJL or PostScript job.
function parseHeader(text) {
  const settings = {};
  for (const line of text.split('\n')) {
    const pjl = /^@PJL SET (\w+)\s*=\s*"?([^"\r]*)"?/.exec(line.trim());
    if (pjl) {
      const [, key, value] = pjl;
      if (key === 'COPIES' || key === 'QTY') settings.num_of_set = Number(value);
      if (key === 'DUPLEX') settings.duplex = value === 'ON';
      if (key === 'RENDERMODE' || key === 'DRIVERCOLORSELECT') settings.grayscale = value === 'GRAYSCALE';
      if (key === 'ORIENTATION') settings.orientation = value;
      if (key === 'BINDING') settings.binding = value;
      if (key === 'USERNAME') settings.username = value;
      continue;
    }
    const copies = /\/NumCopies\s+(\d+)/.exec(line);
    if (copies) settings.num_of_set = Number(copies[1]);
    const duplex = /\*Duplex\s+(\w+)/.exec(line);
    if (duplex) settings.duplex = duplex[1] !== 'None';
  }
  return { settings, read_only: {}, hidden: false };
}

function createPrintJob(body) {
  const q = queue(idOf(body.queue));
  if (!q) return null;
  const attributes = body.attributes ?? {};
  // A pull job gets the queue's first device, as if released there.
  const chosenDevice = device(idOf(body.device)) ?? (body.type === 'pull' ? device(q.devices[0]) : null);
  const printJob = {
    id: ++lastPrintJobId,
    state: 'initial',
    fileName: body.files?.[0]?.name ?? null,
    trackingId: body.trackingId,
    routing: body.routing,
    progress: 0,
    attributes,
    settings: { num_of_set: 1, ...(attributes['print.settings'] ?? {}) },
    device: chosenDevice,
    queue: q,
  };
  printJobs.set(printJob.id, printJob);
  return printJob;
}

const tus = new Server({
  path: '/files',
  datastore: new FileStore({ directory: path.join(dataDir, 'uploads') }),
  async onIncomingRequest(req) {
    if (!verify(req.headers.get('authorization'))) throw { status_code: 401, body: 'unauthorized' };
  },
  async onUploadFinish(req, upload) {
    for (const printJob of printJobs.values()) {
      if (printJob.trackingId === upload.metadata?.trackingId) {
        printJob.state = 'ready_for_printing';
        printJob.progress = 100;
        printJob.upload = upload.id;
      }
    }
    return {};
  },
});

function send(res, status, body, type = 'application/json') {
  res.writeHead(status, { 'Content-Type': type });
  res.end(typeof body === 'string' ? body : JSON.stringify(body));
}

async function readBody(req) {
  const chunks = [];
  for await (const chunk of req) chunks.push(chunk);
  return Buffer.concat(chunks).toString('utf8');
}

async function api(req, res, route, url) {
  const json = async () => JSON.parse((await readBody(req)) || '{}');
  let match;
  if (req.method === 'POST' && route === 'print-jobs') {
    const printJob = createPrintJob(await json());
    return printJob ? send(res, 201, printJob) : send(res, 404, { error: 'queue not found' });
  }
  if ((match = /^print-jobs\/(\d+)(\/transitions)?$/.exec(route))) {
    const printJob = printJobs.get(Number(match[1]));
    if (!printJob) return send(res, 404, { error: 'print job not found' });
    if (req.method === 'GET' && !match[2]) return send(res, 200, printJob);
    if (req.method === 'PUT' && !match[2]) {
      const body = await json();
      if (body.progress !== undefined) printJob.progress = body.progress;
      return send(res, 200, printJob);
    }
    if (req.method === 'POST' && match[2]) {
      const body = await json();
      if (!transitions[body.event]) return send(res, 400, { error: `unknown event ${body.event}` });
      printJob.state = transitions[body.event];
      if (body.progress !== undefined && body.progress !== null) printJob.progress = body.progress;
      Object.assign(printJob.attributes, body.attributes ?? {});
      return send(res, 201, { id: printJob.id, state: printJob.state, progress: printJob.progress });
    }
  }
  if (req.method === 'GET' && route === 'devices') {
    const q = queue(Number(url.searchParams.get('queue.id')));
    const members = url.searchParams.getAll('id[]').map(Number)
      .filter((id) => q?.devices.includes(id)).map(device).filter(Boolean);
    return send(res, 200, { 'hydra:member': members, 'hydra:totalItems': members.length }, 'application/ld+json');
  }
  if (req.method === 'GET' && (match = /^queues\/(\d+)$/.exec(route))) {
    const q = queue(Number(match[1]));
    return q ? send(res, 200, q, 'application/ld+json') : send(res, 404, { error: 'queue not found' });
  }
  return send(res, 404, { error: 'not found' });
}

http.createServer(async (req, res) => {
  try {
    const url = new URL(req.url, base);
    const p = url.pathname;
    if (p.startsWith('/files')) return tus.handle(req, res);
    if (req.method === 'GET' && (p === '/config' || p.startsWith('/config/'))) {
      return send(res, 200, {
        publicKey,
        uploadEndpoint: `${base}/files/`,
        apiEndpoint: `${base}/api/3.0/`,
        parseEndpoint: `${base}/parse`,
      });
    }
    // Sign-in stand-in: {"sub": userId, "c": customerId, "reroute_print_jobs": bool, "expiresIn": "1h"}.
    if (req.method === 'POST' && p === '/token') {
      const body = JSON.parse((await readBody(req)) || '{}');
      const claims = { sub: String(body.sub ?? 1), c: String(body.c ?? 1), reroute_print_jobs: Boolean(body.reroute_print_jobs) };
      const accessToken = jwt.sign(claims, privateKey, { algorithm: 'RS256', expiresIn: body.expiresIn ?? '1h' });
      return send(res, 200, { accessToken });
    }
    if (req.method === 'POST' && p === '/api/1.0/events') {
      await readBody(req);
      return send(res, 201, { id: ++lastEventId });
    }
    if (!verify(req.headers.authorization)) return send(res, 401, { error: 'unauthorized' });
    if (req.method === 'POST' && p === '/parse') return send(res, 200, parseHeader(await readBody(req)));
    if (p.startsWith('/api/3.0/')) return await api(req, res, p.slice('/api/3.0/'.length), url);
    // Read-back for people and tests: the print jobs with the id of their upload in data/uploads.
    if (req.method === 'GET' && p === '/stand-in/print-jobs') return send(res, 200, [...printJobs.values()]);
    return send(res, 404, { error: 'not found' });
  } catch (error) {
    console.error(error);
    send(res, 500, { error: String(error) });
  }
}).listen(port, '127.0.0.1', () => console.log(`cloud stand-in on ${base}`));
