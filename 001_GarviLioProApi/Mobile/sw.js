// Every answer is no-store, so the worker keeps no offline copy; it only lets the app install.
self.addEventListener('install', () => self.skipWaiting());
self.addEventListener('activate', event => event.waitUntil(self.clients.claim()));
self.addEventListener('fetch', () => {});
