// Drawer UI helpers shared by inject-switcher.js: styles, element builder, site icons.
(function () {
  if (window.TLRUI) return;
  var css = [
    '.tlr-handle{position:fixed;left:0;top:40%;width:14px;height:96px;z-index:2147483646;background:#1a73e8;border-radius:0 8px 8px 0;opacity:.55;cursor:pointer}',
    '.tlr-handle:hover{opacity:1}',
    '.tlr-panel{position:fixed;left:0;top:0;bottom:0;width:280px;z-index:2147483647;background:#fff;color:#202124;font:13px "Microsoft YaHei UI",sans-serif;box-shadow:2px 0 12px rgba(0,0,0,.18);overflow-y:auto;transform:translateX(-290px);transition:transform .18s}',
    '.tlr-panel.tlr-open{transform:none}',
    '.tlr-head{display:flex;align-items:center;justify-content:space-between;padding:10px 12px;font-weight:bold}',
    '.tlr-sec{padding:6px 12px 2px;color:#5f6368;font-size:12px}',
    '.tlr-row{display:flex;align-items:center;gap:8px;padding:6px 12px;cursor:pointer}',
    '.tlr-row:hover{background:#f1f3f4}',
    '.tlr-row.tlr-active{background:#e8f0fe;color:#1967d2}',
    '.tlr-row .tlr-name{flex:1;white-space:nowrap;overflow:hidden;text-overflow:ellipsis}',
    '.tlr-icon{width:20px;height:20px;border-radius:4px;flex:none;display:inline-flex;align-items:center;justify-content:center;color:#fff;font-size:11px;background:#9aa0a6;object-fit:contain}',
    '.tlr-btn{border:none;background:none;color:#5f6368;cursor:pointer;padding:2px 4px;font:inherit}',
    '.tlr-btn:hover{color:#1a73e8}',
    '.tlr-foot{display:flex;flex-wrap:wrap;gap:4px;padding:10px 12px;border-top:1px solid #e5e7eb;margin-top:8px}',
    '.tlr-foot .tlr-btn{border:1px solid #dadce0;border-radius:4px;padding:3px 8px}',
    '.tlr-egg{margin:8px 12px;padding:8px;border-radius:6px;background:#fef7e0}',
    '.tlr-toast{position:fixed;left:50%;top:24px;transform:translateX(-50%);z-index:2147483647;background:#202124;color:#fff;padding:10px 16px;border-radius:8px;font:14px "Microsoft YaHei UI",sans-serif;display:flex;gap:10px;align-items:center;cursor:pointer}'
  ].join('\n');

  function el(doc, tag, cls, text) {
    var e = doc.createElement(tag);
    if (cls) e.className = cls;
    if (text != null) e.textContent = text;
    return e;
  }

  function icon(doc, src, name) {
    if (src) {
      var img = el(doc, 'img', 'tlr-icon');
      img.src = src;
      img.alt = '';
      return img;
    }
    return el(doc, 'span', 'tlr-icon', (name || '?').charAt(0).toUpperCase());
  }

  window.TLRUI = {
    el: el,
    icon: icon,
    init: function (doc) {
      if (doc.getElementById('tlr-drawer-style')) return;
      var style = el(doc, 'style');
      style.id = 'tlr-drawer-style';
      style.textContent = css;
      (doc.head || doc.documentElement).appendChild(style);
    }
  };
})();
