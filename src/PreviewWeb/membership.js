// The membership page: the access code comes from #sub=<code> or this tab's sessionStorage, so it
// survives the cashier's redirect back here; everything else goes through the host's API.
(function(){
var code=document.getElementById('code'),status=document.getElementById('status'),link=document.getElementById('link'),sub=document.getElementById('sub'),error=document.getElementById('error');
var reasons={invalid_credentials:'访问码无效',invalid_request:'订单请求无效',order_plan_mismatch:'该订单已选定其他套餐',order_limit:'订单数量已达上限',membership_inactive:'会员未开通'};
// Every call carries the code as a bearer token; a refusal becomes an error with the host's reason.
function call(method,path,body){var headers={Authorization:'Bearer '+code.value.trim()};if(body)headers['Content-Type']='application/json';
return fetch(path,{method:method,headers:headers,body:body&&JSON.stringify(body)}).then(function(r){return r.json().then(function(j){if(!r.ok)throw new Error((reasons[j.error]||'请求失败')+'（'+r.status+' '+j.error+'）');return j;});});}
function show(){sessionStorage.setItem('sub',code.value.trim());error.textContent='';link.hidden=true;status.textContent='正在查询…';
call('GET','/v1/membership').then(function(m){status.textContent=m.active?'会员有效至 '+new Date(m.expires_at).toLocaleString('zh-CN')+'（'+(m.plan=='annual'?'年度':'月度')+'会员）':'会员未开通';
if(m.active)return call('GET','/v1/subscription-link').then(function(l){sub.href=sub.textContent=l.subscription_url;link.hidden=false;});}).catch(function(e){status.textContent='';error.textContent=e.message;});}
// Each purchase sends a fresh 32-hex request_id, then leaves for the cashier.
function buy(plan){var b=crypto.getRandomValues(new Uint8Array(16)),id=Array.prototype.map.call(b,function(x){return(x+256).toString(16).slice(1);}).join('');error.textContent='';
call('POST','/v1/orders',{request_id:id,plan:plan}).then(function(o){if(o.checkout_url)location.href=o.checkout_url;else show();}).catch(function(e){error.textContent=e.message;});}
code.value=location.hash.indexOf('#sub=')==0?location.hash.slice(5):sessionStorage.getItem('sub')||'';
document.getElementById('lookup').onsubmit=function(e){e.preventDefault();show();};
Array.prototype.forEach.call(document.querySelectorAll('[data-plan]'),function(b){b.onclick=function(){buy(b.getAttribute('data-plan'));};});
show();
})();
