// Stand-in for the bundled FX Lab workspace app, which can't be had: it answers the two loopback endpoints the installer polls and serves the workspace page; it opens no browser.
import http from "node:http";
http.createServer((req,res)=>{
  if(req.method==="GET"&&req.url==="/bridge/health"){res.writeHead(200,{"Content-Type":"application/json"});res.end(JSON.stringify({service:"grid-bridge",workspace:"processor-workspace-2026-10-19"}));}
  else if(req.method==="GET"&&req.url==="/grid.html"){res.writeHead(200,{"Content-Type":"text/html; charset=utf-8"});res.end("<!doctype html><title>THREE / FX LAB</title><h1>THREE / FX LAB</h1><p>processor-workspace-2026-10-19</p>");}
  else{res.writeHead(404);res.end();}
}).listen(4183,"127.0.0.1");
http.createServer((req,res)=>{
  if(req.method==="POST"&&req.url==="/pair"&&req.headers["x-grid-client"]==="processor"){res.writeHead(200,{"Content-Type":"application/json","Access-Control-Allow-Origin":req.headers.origin||"*"});res.end(JSON.stringify({service:"grid-processor-bridge",version:3}));}
  else{res.writeHead(404);res.end();}
}).listen(9393,"127.0.0.1");
