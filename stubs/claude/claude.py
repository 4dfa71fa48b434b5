#!/usr/bin/env python3
# Stand-in for the Claude Code command-line tool (claude.exe), which cannot be had here: it speaks
# the lines of its streaming JSON mode (-p --input-format stream-json --output-format stream-json)
# as ClaudeSession reads them. It does not think: each answer says it is a stand-in and how much it
# received. Install it where ClaudeCli.Find looks (see README.md).
import json, sys, time

args = sys.argv[1:]
if "-p" not in args or "stream-json" not in args:
    sys.exit("questo sostituto conosce solo -p con --input-format/--output-format stream-json")
prompt = args[args.index("--system-prompt") + 1] if "--system-prompt" in args else ""

def say(obj):
    print(json.dumps(obj), flush=True)

say({"type": "system", "subtype": "init", "model": "sostituto"})
turns = received = 0
for line in sys.stdin:
    if not line.strip():
        continue
    message = json.loads(line)
    if message.get("type") != "user":
        continue
    content = message["message"]["content"]
    text = content if isinstance(content, str) else "".join(b.get("text", "") for b in content)
    turns += 1
    received += len(text)
    answer = (f"Sono il sostituto di Claude Code (stubs/claude), non un modello: ho ricevuto {len(text)} caratteri "
              f"in questo messaggio, {received} in {turns} messaggi, e un prompt di sistema di {len(prompt)} caratteri.")
    say({"type": "rate_limit_event", "rate_limit_info": {"status": "allowed", "rateLimitType": "five_hour",
                                                         "resetsAt": int(time.time()) + 5 * 3600}})
    say({"type": "assistant", "message": {"role": "assistant", "content": [{"type": "text", "text": answer}]}})
    say({"type": "result", "subtype": "success", "is_error": False, "result": answer, "num_turns": turns})
