import { load } from './i18n.js';
import { loadIcons } from './ui.js';
import { api } from './transport.js';
import { signIn, home } from './views.js';

await Promise.all([load(), loadIcons()]);
if ('serviceWorker' in navigator) navigator.serviceWorker.register('/sw.js').catch(() => {});
try {
  await api('/mobile/auth/me');
  home();
} catch {
  signIn();
}
