import { api, request } from './transport.js';
import { t, error, number, date } from './i18n.js';
import { el, button, say, mount } from './ui.js';
import { route, go, show, start } from './navigation.js';

export function signIn() {
  document.getElementById('bar').hidden = true;
  const username = el('input', { name: 'username', autocomplete: 'username', required: true });
  const password = el('input', { name: 'password', type: 'password', autocomplete: 'current-password', required: true });
  const remember = el('input', { type: 'checkbox' });
  mount(el('form', { onsubmit: async event => {
    event.preventDefault();
    say('');
    try {
      await request('/mobile/auth/login', 'POST', { username: username.value, password: password.value, rememberDevice: remember.checked });
      home();
    } catch (failure) { say(error(failure.message)); }
  } },
  el('img', { src: '/logo.png', alt: '', className: 'logo' }),
  el('h1', {}, t('SignIn.Title')),
  el('label', {}, t('SignIn.Username'), username),
  el('label', {}, t('SignIn.Password'), password),
  el('label', { className: 'check' }, remember, t('SignIn.Remember')),
  el('button', { type: 'submit' }, t('SignIn.Submit'))));
}

async function leave(path) {
  try { await request(path, 'POST', {}); } catch (failure) { say(error(failure.message)); }
  signIn();
}

// Loads one allowed route and renders it; a lost session ends on the sign-in page.
async function view(path, render) {
  say('');
  try { mount(...render(await api(path))); }
  catch (failure) {
    if (failure.status === 401) signIn(); else say(error(failure.message));
  }
}

function searchable(hash, search) {
  const input = el('input', { type: 'search', value: search, placeholder: t('Common.Search') });
  return el('form', { className: 'search', onsubmit: event => { event.preventDefault(); go(`${hash}/${encodeURIComponent(input.value)}`); } },
    input, el('button', { type: 'submit' }, t('Common.Search')), button(t('Common.Close'), 'close', () => go(hash)));
}

const list = (rows, item) => rows.length ? el('ul', {}, rows.map(item)) : el('p', {}, t('Common.Empty'));

route(/^#\/dashboard$/, () => view('/dashboard/summary', summary => [
  el('h1', {}, t('Nav.Dashboard')),
  list(summary.metrics ?? [], metric => el('li', {}, el('b', {}, t(metric.titleKey, metric.titleKey)), number(metric.value))),
  button(t('Nav.RevokeAll'), 'logout', () => leave('/mobile/auth/revoke-all'))
]));

route(/^#\/sales(?:\/([^/]*))?$/, (search = '') => view('/sales/documents?limit=50&search=' + search, documents => [
  el('h1', {}, t('Nav.Sales')),
  searchable('#/sales', decodeURIComponent(search)),
  list(documents, d => el('li', { onclick: () => go('#/sale/' + d.documentId) },
    el('b', {}, d.officialNumber), `${d.customerName} · ${date(d.documentDate)} · ${number(d.totalAmount)}`))
]));

route(/^#\/sale\/(\d+)$/, id => view('/sales/documents/' + id, document => [
  button(t('Nav.Back'), 'previous', () => history.back()),
  el('h1', {}, document.officialNumber),
  el('dl', {}, Object.entries(document).filter(([, value]) => value !== null && typeof value !== 'object')
    .flatMap(([key, value]) => [el('dt', {}, t('Field.' + key, key)), el('dd', {}, String(value))]))
]));

route(/^#\/stock(?:\/([^/]*))?$/, (search = '') => view('/inventory/stock?limit=50&search=' + search, items => [
  el('h1', {}, t('Nav.Stock')),
  searchable('#/stock', decodeURIComponent(search)),
  list(items, item => el('li', {}, el('b', {}, item.productName), `${number(item.quantityAvailable)} ${item.unitCode} · ${item.productSku}`))
]));

export function home() {
  const bar = document.getElementById('bar');
  bar.replaceChildren(
    button(t('Nav.Dashboard'), 'dashboard', () => go('#/dashboard')),
    button(t('Nav.Sales'), 'sales', () => go('#/sales')),
    button(t('Nav.Stock'), 'inventory', () => go('#/stock')),
    button(t('Nav.Refresh'), 'refresh', show),
    button(t('Nav.Logout'), 'logout', () => leave('/mobile/auth/logout')));
  bar.hidden = false;
  start();
}
