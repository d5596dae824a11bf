let strings = {};
export const culture = (navigator.language || '').startsWith('ar') ? 'ar-DZ' : 'fr-FR';

export async function load() {
  strings = await (await fetch(`/resources/${culture}.json`)).json();
  document.documentElement.lang = culture.slice(0, 2);
  document.documentElement.dir = culture === 'ar-DZ' ? 'rtl' : 'ltr';
  document.title = t('App.Title');
}

export const t = (key, fallback) => strings[key] ?? fallback ?? key;

export const error = code => t('Error.' + code, `${t('Error.Generic')} (${code})`);

export const number = value => new Intl.NumberFormat(culture).format(value);

export const date = value => new Date(value).toLocaleDateString(culture);
