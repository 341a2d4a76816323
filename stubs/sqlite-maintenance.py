#!/usr/bin/env python3
# Stand-in for the storage tools shipped with the modules,
# Prirelix.Edge.Backend.SqliteMaintenance.exe and Prirelix.Edge.Adapter.Windows.SqliteMaintenance.exe,
# for the calls the EDGE Service makes (Updates/InstalledStorageMaintenance.cs,
# Updates/PosSafeBackupProcessRunner.cs). It works on a real SQLite file:
#   inspect      --database DB --storage ID              prints a StorageInspection as JSON
#   snapshot     --database DB --storage ID --output DIR copies DB into DIR, prints a StorageSnapshot as JSON
#   backup       --database DB --output DIR --reason R   copies DB into DIR, prints the copy's full path
#   update-ready --database DB                           exits 0 when DB is absent or consistent and quiescent
# Exit codes: 0 done, 1 not ready, 2 error (message on stderr).
# Applied migrations are the rows of the marker table mh_pos_db_migrations(version, checksum, policy);
# the catalogue is the migration-info.json beside the tool (the release layout puts it there).
#
# Use: copy this file under the tool's name into the install tree's Prirelix.Edge.Service/, once per
# module (the release build packs each next to its module; the control-pipe apply looks for
# Prirelix.Edge.Backend.SqliteMaintenance.exe next to the service) and make it executable.
import argparse
import datetime
import hashlib
import json
import os
import sqlite3
import sys

ENGINE = "goose-provider-v1"
MARKER = "mh-pos-db-migrations-v1"


def open_db(path):
    return sqlite3.connect("file:%s?mode=rw" % path, uri=True)


def catalogue(storage):
    path = os.path.join(os.path.dirname(os.path.abspath(sys.argv[0])), "migration-info.json")
    with open(path, encoding="utf-8") as handle:
        for entry in json.load(handle)["Storages"]:
            if entry["StorageId"] == storage:
                return entry
    raise LookupError("storage %s is not in %s" % (storage, path))


def state(database, storage):
    info = catalogue(storage)
    with open_db(database) as db:
        tables = {row[0] for row in db.execute("SELECT name FROM sqlite_master WHERE type = 'table'")}
        rows = []
        if "mh_pos_db_migrations" in tables:
            rows = db.execute("SELECT version, checksum, policy FROM mh_pos_db_migrations ORDER BY version").fetchall()
    applied = [{"Version": v, "Checksum": c, "Policy": p} for v, c, p in rows]
    versions = [v for v, _, _ in rows]
    return {
        "Plan": {
            "StorageID": storage,
            "CurrentVersion": max(versions, default=0),
            "TargetVersion": info["MaxVersion"],
            # A database with tables but no marker table holds a schema the tool must adopt.
            "Adoption": "mh_pos_db_migrations" not in tables and len(tables) > 0,
            "AppliedVersions": versions,
            "Pending": [m for m in info["Migrations"] if m["Version"] not in versions],
        },
        "Applied": applied,
        "MigrationEngine": ENGINE,
        "MarkerFormat": MARKER,
    }


def copy(database, output, name):
    os.makedirs(output, exist_ok=True)
    stamp = datetime.datetime.now(datetime.timezone.utc).strftime("%Y%m%dT%H%M%S%fZ")
    target = os.path.abspath(os.path.join(output, "%s-%s.db" % (name, stamp)))
    with open_db(database) as source, sqlite3.connect(target) as destination:
        source.backup(destination)
    destination.close()
    return target


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("command", choices=["inspect", "snapshot", "backup", "update-ready"])
    parser.add_argument("--database", required=True)
    parser.add_argument("--storage")
    parser.add_argument("--output")
    parser.add_argument("--reason")
    args = parser.parse_args()
    present = os.path.isfile(args.database)
    if args.command == "inspect":
        print(json.dumps({"StorageId": args.storage, "Present": present,
                          "State": state(args.database, args.storage) if present else None}))
    elif args.command == "update-ready":
        if present:
            with open_db(args.database) as db:
                busy = db.execute("PRAGMA wal_checkpoint(TRUNCATE)").fetchone()[0]
                ok = db.execute("PRAGMA quick_check").fetchone()[0] == "ok"
            return 0 if busy == 0 and ok else 1
    elif not present:
        raise FileNotFoundError(args.database)
    elif args.command == "snapshot":
        captured = state(args.database, args.storage)
        path = copy(args.database, args.output, args.storage)
        with open(path, "rb") as handle:
            digest = hashlib.sha256(handle.read()).hexdigest()
        print(json.dumps({"state": captured, "path": path, "size_bytes": os.path.getsize(path), "sha256": digest}))
    else:
        print(copy(args.database, args.output, os.path.splitext(os.path.basename(args.database))[0] + "-" + args.reason))
    return 0


if __name__ == "__main__":
    try:
        sys.exit(main())
    except Exception as error:  # every failure is one line on stderr and exit code 2
        print("%s: %s" % (type(error).__name__, error), file=sys.stderr)
        sys.exit(2)
