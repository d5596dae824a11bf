const icons = {};

export async function loadIcons() {
  for (const icon of (await (await fetch('/icons.json')).json()).icons) icons[icon.name] = icon;
}

export function el(tag, props = {}, ...children) {
  const node = document.createElement(tag);
  for (const [key, value] of Object.entries(props)) {
    if (key.startsWith('on')) node.addEventListener(key.slice(2), value);
    else if (key in node) node[key] = value;
    else node.setAttribute(key, value);
  }
  node.append(...children.flat().filter(child => child != null && child !== false));
  return node;
}

export function icon(name) {
  const found = icons[name];
  return found ? el('img', { src: found.url, alt: '', className: found.mirror ? 'icon mirror' : 'icon' }) : null;
}

export const button = (label, iconName, onclick) => el('button', { type: 'button', onclick }, icon(iconName), el('span', {}, label));

export function say(text) { document.getElementById('message').textContent = text || ''; }

export function mount(...nodes) { document.getElementById('view').replaceChildren(...nodes); }
