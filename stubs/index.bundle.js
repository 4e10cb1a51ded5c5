// Stand-in for the product's node service, which ClientWorker starts as
// `dsicnode.exe index.bundle.js [--port=N]`: it listens on 127.0.0.1 at the port that
// --port gives (any free port without one) until it is killed.
const port = (process.argv.find(arg => arg.startsWith('--port=')) || '').slice(7);
require('http').createServer((request, response) => response.end('ClientWorker service\n'))
  .listen(Number(port), '127.0.0.1');
