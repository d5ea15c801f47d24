// Put into the ChatGPT page: a button that switches back to the previous pane.
(function () {
  if (window.__gptShellChatGptInstalled || !window.chrome || !window.chrome.webview) return;
  window.__gptShellChatGptInstalled = true;
  var b = document.createElement('button');
  b.textContent = '⇄';
  b.title = '切换回上一个站点';
  b.setAttribute('data-gpt-shell-toggle', '1');
  b.style.cssText = 'position:fixed;right:16px;bottom:88px;z-index:2147483646;width:36px;height:36px;border-radius:18px;border:1px solid #dadce0;background:#fff;cursor:pointer;font-size:16px';
  b.addEventListener('click', function () { window.chrome.webview.postMessage('toggle-gpt-pane'); });
  document.documentElement.appendChild(b);
})();
