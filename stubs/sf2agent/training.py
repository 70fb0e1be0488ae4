"""Stand-in for the sf2agent service: the agent's training loop.

It starts the program's own training the way the agent does, by running the SF2AI executable with
``-train <preset> -train-char <c> -train-run-id <run> -train-until <time>``; it follows the run
through the files the program writes (Training/runs/active.json, learn.log, the results CSVs),
watches the end time itself, and stops the run with the run's stop file.
"""
import os
import shutil
import signal
import subprocess
import threading
import time
from datetime import datetime, timedelta

from .records import CHARACTERS, read_json
from .store import iso_local

ENDED = "끝남"


def pid_alive(pid):
    if not pid:
        return False
    try:
        os.kill(int(pid), 0)
    except ProcessLookupError:
        return False
    except PermissionError:
        return True
    try:
        with open("/proc/%d/stat" % int(pid)) as f:
            return f.read().rsplit(")", 1)[1].split()[0] != "Z"
    except (OSError, IndexError):
        return True


def parse_local(text):
    for fmt in ("%Y-%m-%dT%H:%M:%S", "%Y-%m-%dT%H:%M", "%Y-%m-%d %H:%M:%S", "%Y-%m-%d %H:%M"):
        try:
            return datetime.strptime(text, fmt)
        except (TypeError, ValueError):
            pass
    return None


class Refused(Exception):
    def __init__(self, status, detail):
        super().__init__(detail)
        self.status, self.detail = status, detail


class Trainer:
    def __init__(self, project, store):
        self.project, self.store = project, store
        self.lock = threading.RLock()
        self.loop = store._load(os.path.join(store.log_dir, "loop.json"), None)
        self.proc = None
        self.beat = 0.0

    # ---- the executable ----
    def exe(self):
        """The build folder's SF2AI (the program's own fallback path), else the SF2AI program that
        started this agent."""
        paths = [os.path.join(self.project.root, "Builds", "SF2AI", n) for n in ("SF2AI.exe", "SF2AI")]
        try:
            paths.append(os.readlink("/proc/%d/exe" % os.getppid()))
        except OSError:
            pass
        for path in paths:
            if (os.path.basename(path) in ("SF2AI.exe", "SF2AI") and os.path.isfile(path)
                    and os.access(path, os.X_OK)):
                return path
        return None

    def launcher_log(self, run):
        return os.path.join(self.store.log_dir, "launcher_%s.log" % run)

    def _save(self):
        self.store.save("loop.json", self.loop)

    def running(self):
        return self.loop is not None and self.loop.get("state") != ENDED

    # ---- start / stop ----
    def start(self, body):
        chars = body.get("characters")
        mode = body.get("mode")
        if not isinstance(chars, list) or len(chars) != 1 or chars[0] not in CHARACTERS:
            raise Refused(400, "학습은 알려진 캐릭터 한 명씩 시작합니다")
        if mode not in ("ladder", "basic"):
            raise Refused(400, "학습 방식은 ladder 또는 basic입니다")
        hours = body.get("hours")
        if not isinstance(hours, (int, float)) or isinstance(hours, bool) or hours <= 0:
            raise Refused(400, "학습 시간(hours)은 0보다 커야 합니다")
        started = datetime.now().replace(microsecond=0)
        end = started + timedelta(hours=hours)
        if body.get("end_at") is not None:
            end = parse_local(body.get("end_at"))
            if end is None or end <= started:
                raise Refused(400, "종료 시각을 읽을 수 없거나 이미 지났습니다: %s" % body.get("end_at"))
        with self.lock:
            if self.running():
                raise Refused(409, "이미 학습이 돌고 있습니다: %s" % self.loop["run"])
            self._end_launcher()  # the ended run's launcher, if it still waits out its grace (_after_end)
            exe = self.exe()
            if exe is None:
                raise Refused(503, "SF2AI 실행 파일이 없습니다: %s" % os.path.join(self.project.root, "Builds", "SF2AI"))
            character = chars[0]
            preset = self.project.preset(character, mode)
            version = body.get("start_version")
            preset["InitModel"] = ""
            if version is not None:
                entry = next((e for e in self.project.models(character) if e.get("Id") == version), None)
                if entry is None:
                    raise Refused(400, "시작점 버전을 찾을 수 없습니다: %s" % version)
                # Practice runs start from a run name; other runs from the version's folder.
                preset["InitModel"] = entry.get("RunId") if mode == "basic" else "%s/%s" % (character, version)
            if isinstance(body.get("slots"), int) and body["slots"] > 0:
                preset["Envs"] = body["slots"]
            if mode == "ladder" and isinstance(body.get("lesson_envs"), int):
                preset["LadderLessonEnvs"] = body["lesson_envs"]
            preset.update(Characters=[character], RunId="", Resume=False, TrainHours=0)
            name = self.project.save_preset(character, mode, preset)
            prev = self.project.previous(character, mode)
            run = self.project.next_run_id(character, mode)
            run_dir = self.project.run_dir(run)
            os.makedirs(run_dir, exist_ok=True)
            if body.get("keep_lessons") and prev:
                for f in ("ladder_lessons_progress.json",) if mode == "ladder" else ("basic_progress.json",):
                    if os.path.isfile(os.path.join(self.project.run_dir(prev), f)):
                        shutil.copyfile(os.path.join(self.project.run_dir(prev), f), os.path.join(run_dir, f))
            seconds = int((end - started).total_seconds())
            args = [exe, "-batchmode", "-nographics", "-root", self.project.root, "-train", name,
                    "-train-char", character, "-train-run-id", run, "-train-until", iso_local(end),
                    "-quit-after", str(seconds + 900), "-logFile", self.launcher_log(run)]
            os.makedirs(self.store.log_dir, exist_ok=True)
            with open(os.path.join(self.store.log_dir, "launcher_%s.out" % run), "ab") as out:
                self.proc = subprocess.Popen(args, cwd=self.project.root, stdin=subprocess.DEVNULL,
                                             stdout=out, stderr=subprocess.STDOUT, start_new_session=True)
            self.loop = {"character": character, "characters": [character], "mode": mode, "run": run,
                         "preset": name, "hours": round((end - started).total_seconds() / 3600, 4),
                         "started": iso_local(started), "end_at": iso_local(end), "start_version": version,
                         "max_steps": body.get("max_steps"), "keep_lessons": bool(body.get("keep_lessons")),
                         "launcher_pid": self.proc.pid, "state": "시작 중", "seen_trainer": False,
                         "stop_requested": False, "end_reason": None, "queue": []}
            self._save()
            self.store.experiments.append({"created": iso_local(started), "run": run, "start": version or "처음부터",
                                           "preset": name, "changes": self.project.diff(self.project.run_preset(prev), preset) if prev else []})
            self.store.save("experiments.json", self.store.experiments)
        self.store.log("정보", "학습", "학습 시작: %s (%s, %s, 끝 %s)" % (run, character, mode, iso_local(end)),
                       detail=" ".join(args))
        self.store.event("train_started", character=character, run=run)
        return {"ok": True, "run": run, "character": character, "mode": mode, "preset": name,
                "end_at": iso_local(end), "pid": self.proc.pid}

    def _launcher_alive(self):
        if self.proc is not None and self.loop and self.proc.pid == self.loop.get("launcher_pid"):
            return self.proc.poll() is None
        if not self.loop or not pid_alive(self.loop.get("launcher_pid")):
            return False
        # A launcher started by an earlier agent: its id is only trusted while its command line
        # still names this run.
        try:
            with open("/proc/%d/cmdline" % self.loop["launcher_pid"], "rb") as f:
                return ("\0%s\0" % self.loop["run"]).encode() in f.read()
        except OSError:
            return False

    def _end_launcher(self):
        if self._launcher_alive():
            try:
                os.kill(self.loop["launcher_pid"], signal.SIGTERM)
            except OSError:
                pass
            if self.proc is not None:
                try:
                    self.proc.wait(10)
                except subprocess.TimeoutExpired:
                    self.proc.kill()
                    self.proc.wait()

    def _write_stop(self, why):
        path = os.path.join(self.project.run_dir(self.loop["run"]), "stop")
        self.loop.setdefault("stop_why", why)
        if not os.path.exists(path):
            with open(path, "w", encoding="utf-8") as f:
                f.write(datetime.now().isoformat())
            self.store.log("정보", "학습", "학습 중지 요청(%s): %s" % (why, self.loop["run"]))

    def stop(self, why="사람 요청"):
        with self.lock:
            if not self.running():
                raise Refused(409, "돌고 있는 학습이 없습니다")
            self.loop["stop_requested"] = True
            self._write_stop(why)
            if not self.loop.get("seen_trainer"):
                self._end_launcher()
            self._save()
            return {"ok": True, "run": self.loop["run"], "state": "정지 중"}

    # ---- following the run ----
    def _trainer_pid(self):
        active = self.project.active()
        if isinstance(active, dict) and active.get("RunId") == self.loop["run"]:
            return active.get("Pid")
        return None

    def _launcher_line(self, marker):
        try:
            with open(self.launcher_log(self.loop["run"]), encoding="utf-8", errors="replace") as f:
                return next((line.strip() for line in f if marker in line), None)
        except OSError:
            return None

    def _end(self, error=None):
        loop = self.loop
        loop["state"], loop["ended_at"] = ENDED, iso_local(datetime.now())
        if error:
            loop["end_reason"] = "실패: " + error
            self.store.event("train_failed", character=loop["character"], run=loop["run"], error=error)
            self.store.log("오류", "학습", "학습 실패: %s: %s" % (loop["run"], error))
        else:
            reason = loop.get("stop_why") or (
                "학습 시간 종료" if datetime.now() >= parse_local(loop["end_at"]) - timedelta(minutes=1) else "학습 끝")
            loop["end_reason"] = reason
            self.store.event("train_finished", character=loop["character"], run=loop["run"], reason=reason)
            self.store.log("정보", "학습", "학습 끝: %s (%s)" % (loop["run"], reason))
        self._save()

    def _after_end(self):
        """The launcher started for an ended run stays while it registers and evaluates the run's
        result (Training/runs/postrun.json names the run); then it is ended."""
        ended = parse_local(self.loop.get("ended_at"))
        post = read_json(os.path.join(self.project.runs_dir, "postrun.json"))
        if (ended and (datetime.now() - ended).total_seconds() >= 30 and self._launcher_alive()
                and not (isinstance(post, dict) and post.get("RunId") == self.loop["run"])):
            self._end_launcher()

    def tick(self):
        self.beat = time.time()
        with self.lock:
            if self.loop is None:
                return
            if not self.running():
                self._after_end()
                return
            loop = self.loop
            tpid = self._trainer_pid()
            launcher = self._launcher_alive()
            run_dir = self.project.run_dir(loop["run"])
            if tpid and pid_alive(tpid):
                loop["seen_trainer"] = True
                step = self.project.learn_log(loop["run"])[0]
                if datetime.now() >= parse_local(loop["end_at"]):
                    self._write_stop("학습 시간 끝")
                elif loop.get("max_steps") and step is not None and step >= loop["max_steps"]:
                    self._write_stop("최대 스텝 도달")
                loop["state"] = "정지 중" if os.path.exists(os.path.join(run_dir, "stop")) else "학습 중"
            elif not loop.get("seen_trainer") and launcher:
                failed = self._launcher_line("-train failed: ")
                if failed:
                    self._end_launcher()
                    self._end(failed.split("-train failed: ", 1)[1])
                    return
                if self._launcher_line("training started: %s " % loop["run"]):
                    loop["seen_trainer"] = True
                loop["state"] = "시작 중"
            elif launcher and tpid:
                loop["state"] = "마무리 중"  # the program registers the result, then clears active.json
            elif loop.get("seen_trainer"):
                error = None
                if not self.project.has_onnx(loop["run"]):
                    error = self.project.learn_log(loop["run"])[2] or "학습이 결과 없이 끝났습니다"
                self._end(error)
                return
            elif loop.get("stop_requested"):
                self._end()  # stopped before the trainer started: ended by the stop, not failed
                return
            else:
                self._end(self._launcher_line("-train failed: ") or "SF2AI가 학습을 시작하지 못하고 끝났습니다")
                return
            self._save()

    def status(self):
        with self.lock:
            if self.loop is None:
                return None
            loop = {k: v for k, v in self.loop.items() if k not in ("seen_trainer", "launcher_pid")}
            run = loop["run"]
            step, reward, _ = self.project.learn_log(run)
            envs = self.project.run_preset(run).get("Envs")
            last = self.project.last_activity(run)
            loop.update(step=step, mean_reward=reward, games=envs if isinstance(envs, int) and envs > 0 else None,
                        last_activity_s=int(time.time() - last) if last else None,
                        watch_alive=time.time() - self.beat < 15, launcher_alive=self._launcher_alive())
            return loop

    def shutdown(self, seconds):
        """Stop a running loop and wait until the trainer has saved and exited."""
        with self.lock:
            if not self.running():
                if self.loop is not None:
                    self._end_launcher()
                return True
            self.stop("에이전트 종료")
        until = time.time() + seconds
        while time.time() < until:
            with self.lock:
                if not self.running():
                    break
            time.sleep(1)
        with self.lock:
            done = not self.running()
            if done:
                self._end_launcher()
            return done
