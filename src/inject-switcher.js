// The floating drawer injected into every page. It renders what the host posts and posts the
// messages that ShellForm.OnWebMessage handles.
(function () {
  if (window.__gptShellSwitcherInstalled === true) return;
  var wv = window.chrome && window.chrome.webview;
  var ui = window.TLRUI;
  if (!wv || !ui) return;
  window.__gptShellSwitcherInstalled = true;

  var doc = document;
  var own = { gemini: 'select-gemini', chatgpt: 'select-chatgpt', grok: 'select-grok', deepseek: 'select-deepseek' };
  var data = { builtin: [], custom: [], favorites: [], active: '', egg: null };
  var pinned = false;
  var toast = null;

  function post(m) { wv.postMessage(m); }
  function logo(key) { return (window.__shellLogos || {})[key] || ''; }

  var handle = ui.el(doc, 'div', 'tlr-handle');
  handle.setAttribute('data-gpt-shell-hover-handle', '1');
  var panel = ui.el(doc, 'div', 'tlr-panel');
  panel.setAttribute('data-gpt-shell-panel', '1');
  handle.addEventListener('mouseenter', function () { panel.classList.add('tlr-open'); });
  handle.addEventListener('click', function () { panel.classList.add('tlr-open'); });
  panel.addEventListener('mouseleave', function () { if (!pinned) panel.classList.remove('tlr-open'); });
  doc.documentElement.appendChild(handle);
  doc.documentElement.appendChild(panel);

  function button(text, title, message) {
    var b = ui.el(doc, 'button', 'tlr-btn', text);
    if (title) b.title = title;
    b.setAttribute('data-msg', message);
    b.addEventListener('click', function (e) { e.stopPropagation(); post(message); });
    return b;
  }

  function row(entry) {
    var r = ui.el(doc, 'div', 'tlr-row' + (entry.active ? ' tlr-active' : ''));
    r.setAttribute('data-msg', entry.select);
    r.appendChild(ui.icon(doc, entry.icon, entry.name));
    r.appendChild(ui.el(doc, 'span', 'tlr-name', entry.name));
    var fav = data.favorites.indexOf(entry.key) >= 0;
    r.appendChild(button(fav ? '★' : '☆', fav ? '取消收藏' : '收藏', (fav ? 'favorite-remove:' : 'favorite-add:') + entry.key));
    if (entry.custom) r.appendChild(button('🖼', '更换图标', 'site-icon|' + entry.id));
    if (entry.removable) r.appendChild(button('×', '移除', 'site-remove|' + entry.id));
    r.addEventListener('click', function () { post(entry.select); });
    return r;
  }

  function entries() {
    var list = [];
    data.builtin.forEach(function (s) {
      if (s.hidden || s.blocked) return;
      list.push({ id: s.id, key: s.key, name: s.name, icon: logo(s.key), removable: true,
        select: own[s.id] || 'select-site|' + s.id, active: data.active === s.id });
    });
    data.custom.forEach(function (s) {
      list.push({ id: s.id, key: s.id, name: s.name, icon: s.icon, custom: true, removable: true,
        select: 'select-custom|' + s.id, active: data.active === 'custom:' + s.id });
    });
    var egg = data.egg;
    if (egg && egg.unlocked) {
      list.push({ id: 'tlr', key: 'tlr', name: 'Bellevio', icon: logo('tlr'),
        select: egg.watched ? 'select-site|tlr' : 'egg-open', active: data.active === 'tlr' });
    }
    return list;
  }

  function render() {
    panel.innerHTML = '';
    var head = ui.el(doc, 'div', 'tlr-head', 'AI 站点');
    head.appendChild(button('⇄', '切换 ChatGPT', 'toggle-gpt-pane'));
    panel.appendChild(head);
    var all = entries();
    var favs = all.filter(function (e) { return data.favorites.indexOf(e.key) >= 0; });
    if (favs.length) {
      panel.appendChild(ui.el(doc, 'div', 'tlr-sec', '收藏'));
      favs.forEach(function (e) { panel.appendChild(row(e)); });
    }
    panel.appendChild(ui.el(doc, 'div', 'tlr-sec', '全部站点'));
    all.forEach(function (e) { panel.appendChild(row(e)); });

    var egg = data.egg;
    if (egg) {
      var box = ui.el(doc, 'div', 'tlr-egg');
      box.setAttribute('data-gpt-shell-egg', egg.count + '/' + egg.required);
      if (egg.unlocked) {
        box.appendChild(ui.el(doc, 'span', null, 'AI全明星已解锁 '));
        box.appendChild(button('播放', '播放全明星动画', 'egg-open'));
        box.appendChild(button('重播', '重播全明星动画', 'egg-replay'));
      } else {
        box.textContent = '登录 AI 站点解锁彩蛋：' + egg.count + '/' + egg.required;
      }
      panel.appendChild(box);
    }

    var foot = ui.el(doc, 'div', 'tlr-foot');
    foot.appendChild(button('添加网站', '添加自定义网站', 'site-add-request'));
    foot.appendChild(button('恢复默认', '恢复被移除的内置站点', 'sites-restore'));
    foot.appendChild(button('在线客服', null, 'open-support'));
    foot.appendChild(button('隐私政策', null, 'open-privacy'));
    foot.appendChild(button('清除登录', '所有站点退出登录', 'login-clear'));
    foot.appendChild(button('重置', '恢复初装状态', 'app-reset'));
    panel.appendChild(foot);
  }

  function showToast(show, justUnlocked) {
    if (toast) { toast.remove(); toast = null; }
    if (!show) return;
    toast = ui.el(doc, 'div', 'tlr-toast');
    toast.setAttribute('data-gpt-shell-toast', justUnlocked ? 'unlocked' : 'startup');
    toast.appendChild(ui.el(doc, 'span', null, justUnlocked ? '🎉 彩蛋已解锁：点击观看 AI全明星' : '彩蛋已解锁，点击观看 AI全明星'));
    toast.appendChild(button('×', '关闭', 'egg-toast-dismiss'));
    toast.addEventListener('click', function () { post('egg-open'); });
    doc.documentElement.appendChild(toast);
    post('egg-toast-shown');
  }

  wv.addEventListener('message', function (e) {
    var m = e.data;
    if (m === 'panel-pin') {
      pinned = true;
      panel.classList.add('tlr-open');
      return;
    }
    if (!m || typeof m !== 'object') return;
    if (m.type === 'sites') { data.builtin = m.builtin || []; data.custom = m.custom || []; }
    else if (m.type === 'favorites') data.favorites = m.items || [];
    else if (m.type === 'state') { data.active = m.active; data.egg = m.egg; }
    else if (m.type === 'toast') { showToast(m.show, m.justUnlocked); return; }
    else return;
    render();
  });
  render();
})();
