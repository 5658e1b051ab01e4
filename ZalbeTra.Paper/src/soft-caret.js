// Soft caret: draws a blinking caret at the text cursor of the focused field (input, textarea,
// contenteditable) for web views that do not paint the native one.
(function () {
  if (window.__softCaret) return;
  window.__softCaret = true;
  var caret = document.createElement('div');
  caret.style.cssText = 'position:fixed;width:2px;background:#1565c0;pointer-events:none;z-index:2147483647;display:none;animation:soft-caret-blink 1s steps(1) infinite';
  var style = document.createElement('style');
  style.textContent = '@keyframes soft-caret-blink{50%{opacity:0}}';

  // Caret box of an input/textarea: a hidden copy of the field's text up to the cursor.
  function fieldRect(el) {
    if (el.selectionStart !== el.selectionEnd || el.selectionStart == null) return null;
    var cs = getComputedStyle(el), box = el.getBoundingClientRect();
    var m = document.createElement('div'), mark = document.createElement('span');
    ['font', 'letterSpacing', 'padding', 'border', 'boxSizing', 'lineHeight', 'textIndent', 'width'].forEach(function (p) { m.style[p] = cs[p]; });
    m.style.cssText += ';position:fixed;visibility:hidden;overflow:hidden;left:0;top:0;white-space:' + (el.tagName === 'TEXTAREA' ? 'pre-wrap' : 'pre');
    m.textContent = el.value.substring(0, el.selectionStart);
    mark.textContent = '\u200b';
    m.appendChild(mark);
    document.body.appendChild(m);
    var r = { left: box.left + mark.offsetLeft - el.scrollLeft, top: box.top + mark.offsetTop - el.scrollTop, height: mark.offsetHeight };
    document.body.removeChild(m);
    return r;
  }

  function editableRect(el) {
    var sel = getSelection();
    if (!sel.rangeCount || !sel.isCollapsed) return null;
    var r = sel.getRangeAt(0).getClientRects()[0];
    if (r) return { left: r.left, top: r.top, height: r.height };
    var box = el.getBoundingClientRect(), lh = parseFloat(getComputedStyle(el).lineHeight) || 18;
    return { left: box.left + (parseFloat(getComputedStyle(el).paddingLeft) || 0), top: box.top + (parseFloat(getComputedStyle(el).paddingTop) || 0), height: lh };
  }

  function update() {
    var el = document.activeElement, r = null;
    if (el && (el.tagName === 'TEXTAREA' || (el.tagName === 'INPUT' && /^(text|search|number|)$/i.test(el.type || '')))) r = fieldRect(el);
    else if (el && el.isContentEditable) r = editableRect(el);
    if (!r) { caret.style.display = 'none'; return; }
    el.style.caretColor = 'transparent';
    caret.style.left = r.left + 'px';
    caret.style.top = r.top + 'px';
    caret.style.height = r.height + 'px';
    caret.style.display = 'block';
  }

  function start() {
    document.head.appendChild(style);
    document.body.appendChild(caret);
    ['selectionchange', 'input', 'keyup', 'mouseup', 'focusin', 'focusout', 'scroll', 'resize'].forEach(function (e) {
      (e === 'resize' ? window : document).addEventListener(e, function () { requestAnimationFrame(update); }, true);
    });
  }
  if (document.body) start(); else document.addEventListener('DOMContentLoaded', start);
})();
