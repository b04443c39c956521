"""NorvaNo secret source for Hermes.

Reads `secrets.norvano` from Hermes's config.yaml (secretstore_path, data_dir, env, override_existing)
and asks the NorvaNo SecretStore program for the values:
`<secretstore_path> export <id>...` prints one JSON line {"values": {id: value}, "errors": {id: message}},
run with NORVANO_DATA_DIR = data_dir and the vault key in NORVANO_SECRETSTORE_KEY.
Each `env` entry maps an environment variable to a SecretStore id.
"""

import json
import os
import subprocess


class NorvaNoSource:
    name = "norvano"
    timeout_seconds = 15

    def fetch(self, config, ids):
        """Returns ({id: value}, {id: error}) for the ids asked for."""
        exe = (config or {}).get("secretstore_path")
        if not exe:
            return {}, {i: "secrets.norvano.secretstore_path is not set" for i in ids}
        env = dict(os.environ)
        data_dir = (config or {}).get("data_dir")
        if data_dir:
            env["NORVANO_DATA_DIR"] = str(data_dir)
        try:
            done = subprocess.run(
                [str(exe), "export", *ids],
                env=env,
                stdin=subprocess.DEVNULL,
                capture_output=True,
                text=True,
                timeout=self.timeout_seconds,
            )
        except (OSError, subprocess.SubprocessError) as exc:
            return {}, {i: "SecretStore could not run: %s" % exc for i in ids}
        if done.returncode != 0:
            reason = (done.stderr or "").strip() or "exit %d" % done.returncode
            return {}, {i: reason for i in ids}
        reply = json.loads(done.stdout.strip().splitlines()[-1])
        return reply.get("values") or {}, reply.get("errors") or {}

    def load(self, config):
        """Resolves every `env` mapping and returns {ENV_VAR: value}; sets them in os.environ
        (replacing existing values only when override_existing is true)."""
        config = config or {}
        mapping = config.get("env") or {}
        if not mapping:
            return {}
        values, _errors = self.fetch(config, sorted(set(mapping.values())))
        override = str(config.get("override_existing", "false")).lower() == "true"
        resolved = {}
        for var, secret_id in mapping.items():
            if secret_id in values:
                resolved[var] = values[secret_id]
                if override or not os.environ.get(var):
                    os.environ[var] = values[secret_id]
        return resolved
