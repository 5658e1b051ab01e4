
namespace ZalbeTra.Server.App.Views;

/// <summary>
/// Trang sửa nội dung một phần của đề (HTML có thể sửa trực tiếp). Mỗi lần sửa và khi gọi
/// window.__flush(), trang gửi {"html": …} về app qua invokeCSharpAction.
/// </summary>
public static class PartEditorHost
{
    /// <param name="port">Cổng máy chủ thi: ảnh/công thức trong nội dung được nạp từ đó.</param>
    public static string Build(string html, int port)
    {
        var body = html ?? "";
        return "<!DOCTYPE html><html><head><meta charset=\"utf-8\">"
            // Rendered formulas are not editable, so typing never lands inside MathJax's output.
            + "<script>window.MathJax={tex:{inlineMath:[['\\\\(','\\\\)']]},startup:{pageReady:function(){return MathJax.startup.defaultPageReady().then(function(){"
            + "document.querySelectorAll('#ed mjx-container').forEach(function(c){c.contentEditable='false';});});}}};</script>"
            + $"<script async src=\"http://127.0.0.1:{port}/editor/mathjax/tex-mml-chtml.js\"></script>"
            + "<style>body{font-family:'Segoe UI',Arial,sans-serif;margin:0;padding:12px;background:#fff}"
            + "#ed{min-height:calc(100vh - 40px);outline:none;border:1px solid #dde2ea;border-radius:8px;padding:12px;line-height:1.5}"
            + "#ed img{max-width:100%}</style></head><body>"
            + "<div id=\"ed\" contenteditable=\"true\">" + body + "</div>"
            + "<script>(function(){var ed=document.getElementById('ed'),t=null;"
            // MathJax typesets inside the editor: what is sent puts each formula's source back in place of its rendering.
            + "function src(){var c=ed.cloneNode(true);try{var all=[].slice.call(ed.querySelectorAll('mjx-container')),cl=c.querySelectorAll('mjx-container');"
            + "MathJax.startup.document.getMathItemsWithin(ed).forEach(function(m){var i=all.indexOf(m.typesetRoot);if(i<0)return;"
            + "cl[i].replaceWith(m.start.delim?document.createTextNode(m.start.delim+m.math+m.end.delim):document.createRange().createContextualFragment(m.math));});}catch(e){}return c.innerHTML;}"
            + "function send(){try{if(typeof invokeCSharpAction==='function')invokeCSharpAction(JSON.stringify({html:src()}));}catch(e){}}"
            + "ed.addEventListener('input',function(){clearTimeout(t);t=setTimeout(send,400);});"
            + "window.__flush=function(){clearTimeout(t);send();return true;};})();</script>"
            + "</body></html>";
    }
}
