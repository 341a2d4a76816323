#!/usr/bin/env python3
# Stand-in for the module executables Prirelix.Edge.Backend.exe and
# Prirelix.Edge.Adapter.Windows.exe, only for the call the EDGE Service makes while
# building or staging a release (BinaryMigrationInfoReader): `<module> --migration-info`
# prints the module's migration catalogue as a BinaryMigrationInfo JSON document
# ({"Storages":[{"StorageId",...,"Migrations":[{"Version","Checksum","Policy"}]}]}) and exits 0.
#
# Use: copy this file into the install tree under the module's name (e.g.
# Prirelix.Edge.Backend.exe), make it executable, and point PRIRELIX_STUB_MIGRATION_CATALOGUE
# at a catalogue file mapping executable file names to their documents, e.g.
# stubs/module-migration-catalogue.json.
import json
import os
import sys


def main() -> int:
    if sys.argv[1:] != ["--migration-info"]:
        print("usage: %s --migration-info" % os.path.basename(sys.argv[0]), file=sys.stderr)
        return 2
    catalogue_path = os.environ.get("PRIRELIX_STUB_MIGRATION_CATALOGUE")
    if not catalogue_path:
        print("PRIRELIX_STUB_MIGRATION_CATALOGUE is not set", file=sys.stderr)
        return 1
    with open(catalogue_path, encoding="utf-8") as catalogue_file:
        catalogue = json.load(catalogue_file)
    name = os.path.basename(sys.argv[0])
    if name not in catalogue:
        print("no catalogue entry for %s" % name, file=sys.stderr)
        return 1
    document = catalogue[name]
    # Only the members the service reads, so a mistyped catalogue fails here and not there.
    storages = [
        {
            "StorageId": storage["StorageId"],
            "MigrationEngine": storage["MigrationEngine"],
            "MarkerFormat": storage["MarkerFormat"],
            "MaxVersion": max((m["Version"] for m in storage["Migrations"]), default=0),
            "Migrations": [
                {"Version": m["Version"], "Checksum": m["Checksum"], "Policy": m["Policy"]}
                for m in sorted(storage["Migrations"], key=lambda m: m["Version"])
            ],
        }
        for storage in document["Storages"]
    ]
    json.dump({"Storages": storages}, sys.stdout)
    return 0


if __name__ == "__main__":
    sys.exit(main())
