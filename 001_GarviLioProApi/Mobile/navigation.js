const routes = [];
let started = false;

export function route(pattern, render) { routes.push([pattern, render]); }

export function go(hash) {
  if (location.hash === hash) show(); else location.hash = hash;
}

export function show() {
  const hash = location.hash || '#/dashboard';
  for (const [pattern, render] of routes) {
    const match = hash.match(pattern);
    if (match) return render(...match.slice(1));
  }
  go('#/dashboard');
}

export function start() {
  if (!started) addEventListener('hashchange', show);
  started = true;
  show();
}
