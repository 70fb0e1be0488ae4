-- SF2AI MAME bridge: MameBridgeEmulator drives MAME through this autoboot script.
--   mame sf2ce -rompath <root>/roms -autoboot_script bridge.lua -video none -sound none -nothrottle
-- One command line on stdin, one reply line on stdout. Replies start with '@'; any other output
-- line is MAME's own and the host skips it.
--   (start)                         -> @ready <game>
--   run <p1> <p2> <n>               -> @ok <frame>  hold both pads (SF2AI PadButtons bits:
--                                                    Up Down Left Right LP MP HP LK MK HK Coin Start
--                                                    = 1 << 0..11, decimal) and run n frames
--   read <hexaddr>:<len> [...]      -> @ok <hex>    bytes of the main CPU's program space
--   write <hexaddr> <size> <value>  -> @ok          1 or 2 bytes (big-endian word)
--   save <path> / load <path>       -> @ok          state file; answered at the next frame boundary,
--                                                    once MAME has done it
--   quit                            -> @ok          and MAME exits (also when stdin closes)
-- Errors answer @error <message>. The stand-in MAME (stubs/sf2game/mame_main.c) speaks the same.
local machine = manager.machine
local mem = machine.devices[":maincpu"].spaces["program"]
local frame, pending, deferred = 0, 0, "ready " .. emu.romname()

local byname = {}
for _, port in pairs(machine.ioport.ports) do
  for name, field in pairs(port.fields) do byname[name] = field end
end
local buttons = { "Up", "Down", "Left", "Right", "Button 1", "Button 2", "Button 3",
                  "Button 4", "Button 5", "Button 6" }
local pads = {}
for p = 1, 2 do
  local t = {}
  for i, n in ipairs(buttons) do t[i] = byname["P" .. p .. " " .. n] end
  t[11] = byname["Coin " .. p]
  t[12] = byname[p == 1 and "1 Player Start" or "2 Players Start"]
  pads[p] = t
end

local function say(s) io.write("@", s, "\n"); io.flush() end

local function hold(p1, p2)
  for p, bits in ipairs({ p1, p2 }) do
    for i = 1, 12 do
      local f = pads[p][i]
      if f then f:set_value((bits >> (i - 1)) & 1) end
    end
  end
end

-- Runs one command; returns true when the machine has to run before the next one.
local function command(line)
  local verb, args = line:match("^(%S+)%s*(.-)%s*$")
  if verb == "run" then
    local a, b, n = args:match("^(%d+) (%d+) (%d+)$")
    if not n then say("error usage: run p1 p2 n") return false end
    hold(tonumber(a), tonumber(b))
    pending = tonumber(n)
    if pending == 0 then say("ok " .. frame) return false end
    return true
  elseif verb == "read" then
    local out = {}
    for addr, len in args:gmatch("(%x+):(%d+)") do
      local base = tonumber(addr, 16)
      for i = 0, tonumber(len) - 1 do out[#out + 1] = string.format("%02x", mem:read_u8(base + i)) end
    end
    say("ok " .. table.concat(out))
  elseif verb == "write" then
    local addr, size, v = args:match("^(%x+) ([12]) (%-?%d+)$")
    if not v then say("error usage: write hexaddr 1|2 value") return false end
    if size == "2" then mem:write_u16(tonumber(addr, 16), tonumber(v) & 0xffff)
    else mem:write_u8(tonumber(addr, 16), tonumber(v) & 0xff) end
    say("ok")
  elseif verb == "save" or verb == "load" then
    machine[verb](machine, args)
    deferred = "ok"
    return true
  elseif verb == "quit" then
    say("ok")
    machine:exit()
    return true
  else
    say("error unknown command " .. tostring(verb))
  end
  return false
end

emu.register_frame_done(function()
  frame = frame + 1
  if pending > 0 then
    pending = pending - 1
    if pending > 0 then return end
    say("ok " .. frame)
  end
  if deferred then say(deferred); deferred = nil end
  while true do
    local line = io.read("l")
    if not line then machine:exit() return end
    if command(line) then return end
  end
end)
