#!/usr/bin/env python3
"""Stand-in for an iPhone and libimobiledevice's command-line tools (idevice_id, ideviceinfo,
idevicepair, afcclient), one script behind four names. It serves the folder named by the
environment variable IPHONE_STANDIN_DIR; unset or missing means no phone is connected.

  device.txt        "Key: Value" lines as ideviceinfo prints them (UniqueDeviceID, DeviceName, ...);
                    "PasscodeLocked: true" makes lockdown refuse, "Paired: false" fails validation
  afc/              the media file system as AFC sees it (/iTunes_Control/..., /DCIM/...)
  apps/<bundle id>/ an app's container, served by afcclient --documents <bundle id>

Errors are printed as the real tools print them: afcclient reports file errors as "Error: ..." on
stdout and still exits 0.
"""
import os, shutil, sys, time

NO_DEVICE = "No device found. Plug in a device or pass UDID with -u to wait for device to be available."
LOCKED = "ERROR: Could not connect to lockdownd: Password protected (-17)"
MONTHS = "Jan Feb Mar Apr May Jun Jul Aug Sep Oct Nov Dec".split()


def phone():
    """The device's folder and its device.txt values, or (None, {}) when no phone is connected."""
    root = os.environ.get("IPHONE_STANDIN_DIR", "")
    info = os.path.join(root, "device.txt")
    if not root or not os.path.isfile(info):
        return None, {}
    values = {}
    with open(info, encoding="utf-8") as f:
        for line in f:
            if ":" in line:
                key, value = line.split(":", 1)
                values[key.strip()] = value.strip()
    return root, values


def fail(message, code, stream=sys.stderr):
    print(message, file=stream)
    sys.exit(code)


def option(args, names):
    """Removes an option and its value from args; returns the value or None."""
    for i, arg in enumerate(args):
        if arg in names and i + 1 < len(args):
            value = args[i + 1]
            del args[i:i + 2]
            return value
    return None


def idevice_id(args):
    root, info = phone()
    if "-l" in args and root:
        print(info.get("UniqueDeviceID", ""))


def connect(args, exit_code):
    """The phone asked for with -u; exits the way the tool does when it is missing or locked."""
    root, info = phone()
    udid = option(args, ["-u"])
    if not root or (udid and udid != info.get("UniqueDeviceID")):
        fail(f"ERROR: Device {udid} not found!" if udid else "ERROR: No device found!", exit_code)
    if info.get("PasscodeLocked", "").lower() == "true":
        fail(LOCKED, exit_code)
    return root, info


def ideviceinfo(args):
    root, _ = connect(args, 255)
    with open(os.path.join(root, "device.txt"), encoding="utf-8") as f:
        sys.stdout.write(f.read())


def idevicepair(args):
    root, info = connect(args, 1)
    udid = info.get("UniqueDeviceID")
    if args != ["validate"]:
        fail("ERROR: only 'validate' is served by this stand-in", 1)
    if info.get("Paired", "true").lower() == "false":
        fail(f"ERROR: Device {udid} is not paired with this host", 1)
    print(f"SUCCESS: Validated pairing with device {udid}")


def afcclient(args):
    root, info = phone()
    udid = option(args, ["-u"])
    app = option(args, ["--documents"])
    if args and args[0] == "--":
        args = args[1:]
    if not root or (udid and udid != info.get("UniqueDeviceID")):
        fail(NO_DEVICE, 1)
    if info.get("PasscodeLocked", "").lower() == "true":
        fail(LOCKED, 1)
    base = os.path.join(root, "afc")
    if app:
        base = os.path.join(root, "apps", app)
        if not os.path.isdir(base):
            print("ERROR: InstallationLookupFailed")
            fail(f"Could not access the container of '{app}': the app is not installed or lacks UIFileSharingEnabled.", 1)
    if not args:
        fail("ERROR: No command given", 1)

    def local(path):
        parts = [p for p in path.split("/") if p]
        if ".." in parts:
            fail(f"Error: Invalid path '{path}': Permission denied (10)", 0, sys.stdout)
        return os.path.join(base, *parts)

    def error(action, path, reason="Not found (8)"):
        fail(f"Error: Failed to {action} '{path}': {reason}", 0, sys.stdout)

    command, rest = args[0], args[1:]
    if command == "ls":
        detailed = rest[0] == "-l"
        path = rest[-1]
        folder = local(path)
        if not os.path.isdir(folder):
            error("list", path)
        for name in sorted(os.listdir(folder)):
            full = os.path.join(folder, name)
            if not detailed:
                print(name)
                continue
            st = os.stat(full)
            is_dir = os.path.isdir(full)
            size = 32 * (len(os.listdir(full)) + 2) if is_dir else st.st_size
            t = time.localtime(st.st_mtime)
            stamp = f"{t.tm_mday:02d} {MONTHS[t.tm_mon - 1]} {t.tm_year} {t.tm_hour:02d}:{t.tm_min:02d}:{t.tm_sec:02d}"
            mode = "drwxr-xr-x" if is_dir else "-rw-r--r--"
            print(f"{mode} {2 if is_dir else 1:4d} mobile mobile {size:10d} {stamp} {name}")
    elif command == "info":
        path = local(rest[0])
        if not os.path.exists(path):
            error("get info for", rest[0])
        print(f"st_size: {os.path.getsize(path)}")
    elif command == "get":
        source = local(rest[0])
        if not os.path.isfile(source):
            error("open", rest[0])
        shutil.copyfile(source, rest[1])
    elif command == "put":
        target = local(rest[1])
        if not os.path.isfile(rest[0]):
            fail(f"Error: Failed to open local file '{rest[0]}'", 0, sys.stdout)
        if os.path.exists(target):
            fail(f"Error: Failed to write into existing file without '-f' option: {rest[1]}", 0, sys.stdout)
        if not os.path.isdir(os.path.dirname(target)):
            error("open", rest[1])
        shutil.copyfile(rest[0], target)
    elif command == "mkdir":
        target = local(rest[0])
        if os.path.exists(target):
            error("create directory", rest[0], "Object exists (16)")
        os.makedirs(target)
    elif command == "mv":
        source, target = local(rest[0]), local(rest[1])
        if not os.path.exists(source):
            error("rename", rest[0])
        os.replace(source, target)
    elif command == "rm":
        target = local(rest[0])
        if not os.path.isfile(target):
            error("remove", rest[0])
        os.remove(target)
    else:
        fail(f"Error: Unknown command '{command}'", 1)


if __name__ == "__main__":
    tools = {"idevice_id": idevice_id, "ideviceinfo": ideviceinfo, "idevicepair": idevicepair, "afcclient": afcclient}
    tools[sys.argv[1]](sys.argv[2:])
