#!/usr/bin/env python3
"""Stand-in for the SellerBot runner program, which is not part of this source.

It takes the arguments that the agent's RunnerCommandBuilder passes, decodes the task, writes the
kinds of output lines the agent reads (plain, runner_event, task_log, task_event and a stderr INFO
line), prints params.log as a plain line, honours params.sleep_seconds, params.error and
params.exit_code, and writes the result file.
"""
import argparse
import base64
import json
import sys
import time
import uuid
from datetime import datetime, timezone


def emit(line):
    print(json.dumps(line), flush=True)


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--encoded-params", required=True)
    parser.add_argument("--result-file", required=True)
    args = parser.parse_args()
    try:
        task = json.loads(base64.b64decode(args.encoded_params))
    except ValueError as error:
        print(f"invalid encoded params: {error}", file=sys.stderr)
        return 2

    params = task.get("params") if isinstance(task.get("params"), dict) else {}
    task_id, run_id = task["task_id"], task["operation_run_id"]
    leads = params.get("leads") or []

    print(f"runner started task {task_id}", flush=True)
    if params.get("log"):
        print(params["log"], flush=True)
    emit({"type": "runner_event", "level": "info", "event": "operation_started",
          "message": f"{task['operation']} on {task['platform']}", "data": {"task_id": task_id}})
    emit({"type": "task_log", "task_id": task_id, "operation_run_id": run_id, "level": "info",
          "message": f"running {task['operation']}"})
    if "leads" in params:
        emit({"type": "task_event", "event_id": str(uuid.uuid4()), "task_id": task_id,
              "operation_run_id": run_id, "event_type": "leads_found", "payload": {"leads": leads}})
    print(f"{datetime.now():%Y-%m-%d %H:%M:%S,%f} - INFO - runner working on {task_id}",
          file=sys.stderr, flush=True)

    time.sleep(float(params.get("sleep_seconds") or 0))
    error = params.get("error")
    if error:
        print(error, file=sys.stderr, flush=True)

    result = {
        "task_id": task_id,
        "operation_run_id": run_id,
        "status": "failed" if error else "success",
        "result": {"operation": task["operation"], "platform": task["platform"], "leads_count": len(leads)},
        "error": error,
        "finished_at": datetime.now(timezone.utc).isoformat(),
    }
    with open(args.result_file, "w", encoding="utf-8") as handle:
        json.dump(result, handle)
    return int(params.get("exit_code") or 0)


if __name__ == "__main__":
    sys.exit(main())
