// Stand-in for the AJAX control toolkit's auto-complete extender: a completion list filled from the page method named by ServiceMethod.
using System;
using System.Text;
using System.Web;
using System.Web.UI;

namespace AjaxControlToolkit
{
    /// <summary>
    /// Renders a script that, once MinimumPrefixLength characters are typed into the target text
    /// box and CompletionInterval ms pass without a key, posts { prefixText, count, contextKey }
    /// as JSON to the page method ServiceMethod and shows the returned strings in a list under the
    /// box. Arrow keys move the highlight, Enter or a click copies the item into the box and
    /// raises its change event.
    /// </summary>
    public class AutoCompleteExtender : Control
    {
        /// <summary>
        /// This stub always asks for 10 completions. In the toolkit, CompletionSetCount is a
        /// settable property whose default is 10.
        /// </summary>
        private const int CompletionSetCount = 10;

        public string TargetControlID
        {
            get { return (string)ViewState["TargetControlID"] ?? string.Empty; }
            set { ViewState["TargetControlID"] = value; }
        }

        public string ServiceMethod
        {
            get { return (string)ViewState["ServiceMethod"] ?? string.Empty; }
            set { ViewState["ServiceMethod"] = value; }
        }

        public int MinimumPrefixLength
        {
            get { return (int)(ViewState["MinimumPrefixLength"] ?? 3); }
            set { ViewState["MinimumPrefixLength"] = value; }
        }

        public int CompletionInterval
        {
            get { return (int)(ViewState["CompletionInterval"] ?? 1000); }
            set { ViewState["CompletionInterval"] = value; }
        }

        public bool FirstRowSelected
        {
            get { return (bool)(ViewState["FirstRowSelected"] ?? false); }
            set { ViewState["FirstRowSelected"] = value; }
        }

        public bool UseContextKey
        {
            get { return (bool)(ViewState["UseContextKey"] ?? false); }
            set { ViewState["UseContextKey"] = value; }
        }

        public string ContextKey
        {
            get { return (string)ViewState["ContextKey"] ?? string.Empty; }
            set { ViewState["ContextKey"] = value; }
        }

        public string CompletionListCssClass
        {
            get { return (string)ViewState["CompletionListCssClass"] ?? string.Empty; }
            set { ViewState["CompletionListCssClass"] = value; }
        }

        public string CompletionListItemCssClass
        {
            get { return (string)ViewState["CompletionListItemCssClass"] ?? string.Empty; }
            set { ViewState["CompletionListItemCssClass"] = value; }
        }

        public string CompletionListHighlightedItemCssClass
        {
            get { return (string)ViewState["CompletionListHighlightedItemCssClass"] ?? string.Empty; }
            set { ViewState["CompletionListHighlightedItemCssClass"] = value; }
        }

        /// <summary>
        /// This stub always posts to the current page's path plus ServiceMethod and never caches
        /// replies. The toolkit extender also has ServicePath for posting to a separate service and
        /// EnableCaching, which is on by default, for reusing earlier results.
        /// </summary>
        protected override void Render(HtmlTextWriter writer)
        {
            Control target = (NamingContainer != null ? NamingContainer.FindControl(TargetControlID) : null)
                             ?? (Page != null ? Page.FindControl(TargetControlID) : null);
            string targetId = target != null ? target.ClientID : TargetControlID;

            StringBuilder o = new StringBuilder("{");
            o.AppendFormat("min:{0},interval:{1},count:{2},first:{3},useKey:{4}", MinimumPrefixLength, CompletionInterval, CompletionSetCount, FirstRowSelected ? "true" : "false", UseContextKey ? "true" : "false");
            o.AppendFormat(",key:{0},method:{1}", HttpUtility.JavaScriptStringEncode(ContextKey, true), HttpUtility.JavaScriptStringEncode(ServiceMethod, true));
            o.AppendFormat(",list:{0},item:{1},hi:{2}}}", HttpUtility.JavaScriptStringEncode(CompletionListCssClass, true), HttpUtility.JavaScriptStringEncode(CompletionListItemCssClass, true), HttpUtility.JavaScriptStringEncode(CompletionListHighlightedItemCssClass, true));

            writer.Write("<script type=\"text/javascript\">");
            // The target box may come after this script in the page, so the wiring waits for the document.
            writer.Write("(function(go){if(document.readyState=='loading')document.addEventListener('DOMContentLoaded',go);else go();})(function(){");
            writer.Write("(function(t,o){if(!t||t.__ac)return;t.__ac=1;t.setAttribute('autocomplete','off');");
            writer.Write("var l=document.createElement('ul'),tm,sel=-1;l.className=o.list;l.style.position='absolute';l.style.zIndex=1000;l.style.display='none';t.parentNode.insertBefore(l,t.nextSibling);");
            writer.Write("function hi(i){for(var k=0;k<l.children.length;k++)l.children[k].className=k==i?o.item+' '+o.hi:o.item;sel=i;}");
            writer.Write("function pick(i){t.value=l.children[i].getAttribute('data-v');l.style.display='none';var e=document.createEvent('HTMLEvents');e.initEvent('change',true,false);t.dispatchEvent(e);}");
            writer.Write("function fill(a){l.innerHTML='';a=a||[];for(var k=0;k<a.length;k++){var li=document.createElement('li');li.className=o.item;li.textContent=a[k];li.setAttribute('data-v',a[k]);");
            writer.Write("li.onmousedown=(function(i){return function(){pick(i);};})(k);li.onmouseover=(function(i){return function(){hi(i);};})(k);l.appendChild(li);}l.style.display=a.length?'block':'none';hi(o.first&&a.length?0:-1);}");
            writer.Write("function ask(){var p=t.value;if(p.length<o.min){l.style.display='none';return;}var x=new XMLHttpRequest();x.open('POST',location.pathname+'/'+o.method,true);");
            writer.Write("x.setRequestHeader('Content-Type','application/json; charset=utf-8');x.onreadystatechange=function(){if(x.readyState==4&&x.status==200&&t.value==p){var r=JSON.parse(x.responseText);fill(r&&r.d!==undefined?r.d:r);}};");
            writer.Write("var a={prefixText:p,count:o.count};if(o.useKey)a.contextKey=o.key;x.send(JSON.stringify(a));}");
            writer.Write("t.addEventListener('keydown',function(e){var n=l.style.display=='none'?0:l.children.length;if(!n)return;if(e.keyCode==40){hi((sel+1)%n);e.preventDefault();}else if(e.keyCode==38){hi((sel-1+n)%n);e.preventDefault();}");
            writer.Write("else if(e.keyCode==13&&sel>=0){pick(sel);e.preventDefault();}else if(e.keyCode==27){l.style.display='none';}});");
            writer.Write("t.addEventListener('keyup',function(e){if([13,27,38,40].indexOf(e.keyCode)>=0)return;clearTimeout(tm);tm=setTimeout(ask,o.interval);});");
            writer.Write("t.addEventListener('blur',function(){setTimeout(function(){l.style.display='none';},150);});");
            writer.Write("}})(document.getElementById({0}),{1});}});", HttpUtility.JavaScriptStringEncode(targetId, true), o.ToString());
            writer.Write("</script>");
        }
    }
}
