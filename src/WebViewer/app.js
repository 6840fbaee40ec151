'use strict';
// Browser viewer for the web gateway. One JOIN text frame over /ws, then JSON text frames
// (PascalCase FSCommunicationDTO) and binary frames whose first byte is the type.

const params = new URLSearchParams(location.search);
const ui = params.get('ui') === 'de' ? 'de' : 'en';
const $ = id => document.getElementById(id);
const t = (key, ...args) =>
  (I18N[ui][key] ?? I18N.en[key] ?? key).replace(/\{(\d)\}/g, (_, i) => args[i]);
// Server texts are English; the German page shows its own wording instead.
const say = (m, key) => (ui === 'en' && m.ChatMessage) || t(key);

const EMPTY = '00000000-0000-0000-0000-000000000000';
const LANGUAGES = ['en', 'de', 'fr', 'es', 'it', 'nl', 'pl', 'pt', 'tr', 'uk', 'ru', 'ar', 'zh', 'ja'];
const SAMPLE_RATE = 16000;
const MAX_UPLOAD = 200 * 1024 * 1024;
const UPLOAD_CHUNK = 256 * 1024;

let legal = { imprintUrl: '', privacyUrl: '', termsUrl: '', termsUrlEnglish: '' };
let ws = null;
let joinRequest = null;
let joined = false;
let finished = true;
let reconnects = 0;
let session = {};
let rights = { ChatAllowed: false, MicrophoneAllowed: false, CommunicationAllowed: false };
let rightsKnown = false;
let media = { RoomMediaMode: 'Cameras', CurrentSharerId: EMPTY, CameraParticipantIds: [] };
let subtitlesActive = false;
let broadcastActive = false;
let micMutedByOwner = false;
let speakerMutedByOwner = false;
const participants = new Map();
const typing = new Map();
const chatLines = new Map();
const subtitleLines = new Map();
const tiles = new Map();
const playTimes = new Map();
let audioCtx = null;
let speakerOn = true;
let mic = null;
let camera = null;
let share = null;
let upload = null;
let typingTimer = null;
let screenUrl = null;

// ---- page setup ----

document.documentElement.lang = ui;
document.querySelectorAll('[data-i18n]').forEach(el => { el.textContent = t(el.dataset.i18n); });
document.querySelectorAll('[data-i18n-placeholder]').forEach(el => { el.placeholder = t(el.dataset.i18nPlaceholder); });
document.title = 'ValraLor – ' + t('title');

const languageNames = new Intl.DisplayNames([ui], { type: 'language' });
for (const select of [$('language'), $('roomLanguage')]) {
  select.add(new Option(t('languageNone'), ''));
  for (const code of LANGUAGES) select.add(new Option(languageNames.of(code), code));
}
$('language').value = ui;
$('roomId').value = (params.get('room') || '').trim().slice(0, 32);

fetch('/legal').then(r => r.json()).then(result => {
  legal = result;
  showLink('imprintLink', legal.imprintUrl);
  showLink('privacyLink', legal.privacyUrl);
  if (termsUrl()) {
    $('termsLink').href = termsUrl();
    $('termsRow').classList.remove('d-none');
  }
}).catch(() => { });

function showLink(id, url) {
  if (!url) return;
  $(id).href = url;
  $(id).classList.remove('d-none');
}

// The server accepts either terms URL; the English page shows the English one when set.
function termsUrl() {
  if (!legal.termsUrl) return '';
  return ui === 'en' && legal.termsUrlEnglish ? legal.termsUrlEnglish : legal.termsUrl;
}

function notice(message, kind = 'info') {
  const box = $('notice');
  box.className = 'alert alert-' + kind + (message ? '' : ' d-none');
  box.textContent = message || '';
}

function show(el, visible) {
  el.classList.toggle('d-none', !visible);
}

// ---- connection ----

$('joinForm').addEventListener('submit', e => {
  e.preventDefault();
  if (termsUrl() && !$('acceptTerms').checked) {
    notice(t('termsRequired'), 'warning');
    return;
  }
  // Created inside the click so the browser lets it play sound.
  audioCtx = audioCtx || new AudioContext();
  audioCtx.resume();
  joinRequest = {
    RoomId: $('roomId').value.trim(),
    DisplayName: $('displayName').value.trim(),
    Password: $('pin').value.trim(),
    SpokenLanguage: $('language').value,
    AcceptedTermsUrl: termsUrl(),
    TouchPoints: navigator.maxTouchPoints || 0,
    Broadcast: $('broadcastOnly').checked
  };
  $('chatLog').replaceChildren();
  chatLines.clear();
  $('images').replaceChildren();
  finished = false;
  reconnects = 0;
  $('joinButton').disabled = true;
  connect();
});

function grantKey(roomId) {
  return 'grant:' + roomId.toLowerCase();
}

function loadGrant(roomId) {
  try { return JSON.parse(sessionStorage.getItem(grantKey(roomId))); } catch { return null; }
}

function connect() {
  resetRoom();
  const grant = loadGrant(joinRequest.RoomId);
  const request = Object.assign({}, joinRequest, grant
    ? { CommunicationGrantId: grant.id, CommunicationGrantToken: grant.token }
    : {});
  notice(t('connecting'));
  const socket = new WebSocket((location.protocol === 'https:' ? 'wss://' : 'ws://') + location.host + '/ws');
  socket.binaryType = 'arraybuffer';
  ws = socket;
  socket.onopen = () => socket.send(JSON.stringify(request));
  socket.onmessage = e => {
    if (socket !== ws) return;
    if (typeof e.data === 'string') onText(JSON.parse(e.data));
    else onBinary(new Uint8Array(e.data));
  };
  socket.onclose = () => {
    if (socket === ws) onClose();
  };
}

function onClose() {
  stopSending();
  if (finished) return;
  if ((joined || reconnects > 0) && reconnects < 5) {
    reconnects++;
    notice(t('reconnecting'), 'warning');
    setTimeout(() => { if (!finished) connect(); }, 2000 * reconnects);
    return;
  }
  end(t('connectionFailed'), 'danger');
}

// Ends the visit: no reconnect, back to the form, with the reason shown.
function end(message, kind = 'warning') {
  finished = true;
  stopSending();
  if (ws && ws.readyState <= WebSocket.OPEN) ws.close(1000);
  resetRoom();
  show($('roomView'), false);
  show($('joinView'), true);
  $('joinButton').disabled = false;
  $('roomTitle').textContent = '';
  notice(message, kind);
}

$('leaveButton').addEventListener('click', () => end(''));

function resetRoom() {
  joined = false;
  session = {};
  rights = { ChatAllowed: false, MicrophoneAllowed: false, CommunicationAllowed: false };
  rightsKnown = false;
  media = { RoomMediaMode: 'Cameras', CurrentSharerId: EMPTY, CameraParticipantIds: [] };
  subtitlesActive = false;
  broadcastActive = false;
  participants.clear();
  typing.clear();
  subtitleLines.clear();
  for (const id of [...tiles.keys()]) removeTile(id);
  clearScreen();
  renderParticipants();
  renderTyping();
  renderSubtitles();
  $('broadcastState').textContent = '';
}

function send(message) {
  if (ws && ws.readyState === WebSocket.OPEN) ws.send(JSON.stringify(message));
}

// Media is dropped rather than queued when the socket is backed up.
function sendMedia(data) {
  if (ws && ws.readyState === WebSocket.OPEN && ws.bufferedAmount < 2 * 1024 * 1024) ws.send(data);
}

function sendFrame(type, blob) {
  if (blob) sendMedia(new Blob([Uint8Array.of(type), blob]));
}

// ---- text messages ----

function onText(m) {
  const action = m.Action || m.action;
  switch (action) {
    case 'ERROR':
      end(m.message || m.Message, 'danger');
      break;
    case 'BROADCAST_UNAVAILABLE':
      end(t('broadcastUnavailable'));
      break;
    case 'WEB_SESSION_STATE':
      onSessionState(m);
      break;
    case 'WEB_COMMUNICATION_GRANTED':
      if (m.CommunicationGrantToken) {
        sessionStorage.setItem(grantKey(m.RoomId),
          JSON.stringify({ id: m.CommunicationGrantId, token: m.CommunicationGrantToken }));
      }
      setRights(m);
      break;
    case 'WEB_COMMUNICATION_STATE':
      if (m.CommunicationGrantId === EMPTY) sessionStorage.removeItem(grantKey(m.RoomId));
      setRights(m);
      break;
    case 'WEB_COMMUNICATION_SUSPENDED':
      setRights(m);
      addSystem(t('communicationSuspended'));
      break;
    case 'READY':
      participants.set(m.ClientId, Object.assign(participants.get(m.ClientId) || {}, {
        name: m.DisplayName || m.ComputerName,
        owner: m.IsRoomOwner,
        web: m.IsWebViewer,
        language: m.SpokenLanguage,
        mic: m.MicrophoneLive
      }));
      renderParticipants();
      break;
    case 'BYEBYE':
      participants.delete(m.ClientId);
      typing.delete(m.ClientId);
      subtitleLines.delete(m.ClientId);
      removeTile(m.ClientId);
      renderParticipants();
      renderTyping();
      renderSubtitles();
      break;
    case 'MEDIA_STATE':
      onMediaState(m);
      break;
    case 'CHAT':
      addChat(m);
      break;
    case 'CHAT_TRANSLATION':
      addTranslation(m);
      break;
    case 'CHAT_TYPING_START':
      if (m.ClientId !== session.ClientId) typing.set(m.ClientId, m.DisplayName || m.ComputerName);
      renderTyping();
      break;
    case 'CHAT_TYPING_STOP':
      typing.delete(m.ClientId);
      renderTyping();
      break;
    case 'TRANSCRIPT':
      if (m.TranscriptText) {
        subtitleLines.set(m.ClientId, { text: m.TranscriptText, at: Date.now() });
        renderSubtitles();
        setTimeout(renderSubtitles, 8000);
      }
      break;
    case 'TRANSCRIPTION_STARTED':
    case 'TRANSCRIPTION_STOPPED':
      subtitlesActive = action === 'TRANSCRIPTION_STARTED';
      addSystem(say(m, subtitlesActive ? 'subtitlesStarted' : 'subtitlesStopped'));
      if (!subtitlesActive) subtitleLines.clear();
      renderSubtitles();
      updateControls();
      break;
    case 'RECORDING_STARTED':
      addSystem(say(m, 'recordingStarted'));
      break;
    case 'RECORDING_STOPPED':
      addSystem(say(m, 'recordingStopped'));
      break;
    case 'BROADCAST_STATE':
      broadcastActive = m.BroadcastActive;
      $('broadcastState').textContent = m.BroadcastActive ? t('broadcastState', m.BroadcastViewerCount) : '';
      updateControls();
      break;
    case 'PARTICIPANT_AUDIO_STATE':
      onParticipantAudioState(m);
      break;
    case 'SELF_AUDIO_STATE': {
      const p = participants.get(m.TargetClientId);
      if (p) {
        p.mic = m.MicrophoneLive;
        renderParticipants();
      }
      break;
    }
    case 'UPDATE_SPOKEN_LANGUAGE': {
      const p = participants.get(m.ClientId);
      if (p) {
        p.language = m.SpokenLanguage;
        renderParticipants();
      }
      break;
    }
    case 'CURSOR':
      showCursor(m);
      break;
    case 'SCREEN_SHARE_ENDED':
      stopShare(false);
      addSystem(ui === 'en' && m.ChatMessage ? t('shareEnded') + ' ' + m.ChatMessage : t('shareEnded'));
      break;
    case 'KICKED':
      end(say(m, 'kicked'), 'danger');
      break;
    case 'WEB_VIEWERS_REVOKE':
      end(say(m, 'revoked'));
      break;
    case 'ROOM_CLOSED':
      end(say(m, 'roomClosed'));
      break;
    case 'ROOM_EXPIRED':
      end(say(m, 'roomExpired'));
      break;
    case 'BROADCAST_ENDED':
      end(t('broadcastEnded'));
      break;
  }
}

function onSessionState(m) {
  session = m;
  joined = true;
  reconnects = 0;
  show($('joinView'), false);
  show($('roomView'), true);
  $('roomTitle').textContent = t('room') + ' ' + m.RoomId;
  $('roomLanguage').value = joinRequest.SpokenLanguage;
  if (m.IsBroadcastViewer) notice(t('broadcastViewer'));
  else if (m.AwayRoomOwnerName) notice(t('ownerAway', m.AwayRoomOwnerName));
  else notice('');
  updateControls();
  if (!m.IsBroadcastViewer) sendAudioState();
  send({ Action: 'SCREEN_KEYFRAME_REQUEST' });
}

function setRights(m) {
  const wasAllowed = rights.CommunicationAllowed;
  rights = { ChatAllowed: m.ChatAllowed, MicrophoneAllowed: m.MicrophoneAllowed, CommunicationAllowed: m.CommunicationAllowed };
  if (!m.CommunicationAllowed) stopSending();
  if (m.Action !== 'WEB_COMMUNICATION_SUSPENDED' && !session.IsBroadcastViewer) {
    if (m.CommunicationAllowed && (!wasAllowed || !rightsKnown)) addSystem(t('communicationGranted'));
    if (!m.CommunicationAllowed && (wasAllowed || !rightsKnown)) addSystem(t('communicationOff'));
  }
  rightsKnown = true;
  updateControls();
}

function onParticipantAudioState(m) {
  const p = participants.get(m.TargetClientId);
  if (p) {
    p.muted = m.MicrophoneMutedByOwner;
    renderParticipants();
  }
  if (m.TargetClientId !== session.ClientId) return;
  micMutedByOwner = m.MicrophoneMutedByOwner;
  speakerMutedByOwner = m.SpeakerMutedByOwner;
  if (micMutedByOwner && mic) {
    stopMic();
    sendAudioState();
    addSystem(t('mutedByOwner'));
  }
  updateControls();
}

function onMediaState(m) {
  media = m;
  const sharerId = m.RoomMediaMode === 'ScreenShare' ? m.CurrentSharerId : EMPTY;
  if (sharerId === EMPTY || sharerId === session.ClientId) clearScreen();
  else send({ Action: 'SCREEN_KEYFRAME_REQUEST' });
  if (share) {
    if (sharerId === session.ClientId) share.confirmed = true;
    else if (share.confirmed) stopShare(false);
  }
  const cameraIds = m.CameraParticipantIds || [];
  for (const id of [...tiles.keys()]) {
    if (!cameraIds.includes(id)) removeTile(id);
  }
  updateControls();
}

// ---- controls ----

function updateControls() {
  const viewer = !!session.IsBroadcastViewer;
  const communicate = !viewer && (rights.ChatAllowed || rights.MicrophoneAllowed);
  document.querySelectorAll('.send-control').forEach(el => show(el, !viewer));
  show($('chatBox'), !viewer);
  setToggle($('speakerButton'), speakerOn, 'speakerOn', 'speakerOff');
  setToggle($('micButton'), !!mic, 'microphoneOn', 'microphoneOff');
  setToggle($('cameraButton'), !!camera, 'cameraOn', 'cameraOff');
  $('shareButton').textContent = share ? t('shareOff') : t('shareOn');
  $('micButton').disabled = viewer || !rights.MicrophoneAllowed;
  $('cameraButton').disabled = !communicate;
  $('shareButton').disabled = !communicate;
  $('fileInput').disabled = !communicate;
  $('chatInput').disabled = $('chatSend').disabled = viewer || !rights.ChatAllowed;
  show($('translateRow'), subtitlesActive);
  show($('broadcastButton'), !!session.IsRoomOwner);
  $('broadcastButton').textContent = broadcastActive ? t('broadcastStop') : t('broadcastStart');
  show($('subtitlesButton'), !!session.IsRoomOwner && !!session.TranscriptionAvailable);
  setToggle($('subtitlesButton'), subtitlesActive, 'subtitlesOn', 'subtitlesOff');
}

function setToggle(button, on, onKey, offKey) {
  button.textContent = t(on ? onKey : offKey);
  button.classList.toggle('active', on);
  button.setAttribute('aria-pressed', on);
}

$('speakerButton').addEventListener('click', () => {
  speakerOn = !speakerOn;
  if (speakerOn && speakerMutedByOwner) send({ Action: 'UNMUTE_SELF_SPEAKER' });
  sendAudioState();
  updateControls();
});
$('micButton').addEventListener('click', toggleMic);
$('cameraButton').addEventListener('click', toggleCamera);
$('shareButton').addEventListener('click', toggleShare);
$('broadcastButton').addEventListener('click', () =>
  send({ Action: broadcastActive ? 'WEB_BROADCAST_STOP' : 'WEB_BROADCAST_START' }));
$('subtitlesButton').addEventListener('click', () =>
  send({ Action: subtitlesActive ? 'WEB_TRANSCRIPTION_STOP' : 'WEB_TRANSCRIPTION_START' }));
$('roomLanguage').addEventListener('change', () => {
  joinRequest.SpokenLanguage = $('roomLanguage').value;
  send({ Action: 'WEB_UPDATE_SPOKEN_LANGUAGE', SpokenLanguage: joinRequest.SpokenLanguage });
});

function sendAudioState() {
  send({ Action: 'WEB_SELF_AUDIO_STATE', MicrophoneLive: !!mic, SpeakerLive: speakerOn });
}

function stopSending() {
  stopMic();
  stopCamera(false);
  stopShare(false);
  if (upload) upload.cancelled = true;
  clearTimeout(typingTimer);
  typingTimer = null;
  updateControls();
}

// ---- participants, chat, subtitles ----

function renderParticipants() {
  const list = $('participants');
  const target = $('chatTarget');
  const selected = target.value;
  list.replaceChildren();
  target.replaceChildren(new Option(t('toEveryone'), ''), new Option(t('toOwner'), 'owner'));
  for (const [id, p] of participants) {
    const tags = [p.owner && t('owner'), p.web && t('web'), id === session.ClientId && t('you'), p.language,
      p.mic && t('micTag'), p.muted && t('mutedTag')].filter(Boolean);
    const item = document.createElement('li');
    item.textContent = p.name + (tags.length ? ' (' + tags.join(', ') + ')' : '');
    list.append(item);
    if (id !== session.ClientId) target.add(new Option(p.name, id));
  }
  target.value = selected;
  if (target.value !== selected) target.value = '';
}

function nameOf(id, fallback) {
  return participants.get(id)?.name || fallback || '';
}

function appendLog(line) {
  const log = $('chatLog');
  log.append(line);
  log.scrollTop = log.scrollHeight;
}

function addSystem(message) {
  const line = document.createElement('div');
  line.className = 'system';
  line.textContent = message;
  appendLog(line);
}

function addChat(m, privateLine = false) {
  typing.delete(m.ClientId);
  renderTyping();
  const line = document.createElement('div');
  const who = document.createElement('strong');
  who.textContent = (m.DisplayName || m.ComputerName || nameOf(m.ClientId)) + ': ';
  line.append(who, m.ChatMessage);
  if (privateLine || (m.TargetClientId && m.TargetClientId !== EMPTY)) line.append(' ' + t('privateMessage'));
  if (m.ChatMessageId && m.ChatMessageId !== EMPTY) chatLines.set(m.ChatMessageId, line);
  appendLog(line);
}

function addTranslation(m) {
  const line = chatLines.get(m.ChatMessageId);
  if (!line) return;
  const translation = document.createElement('div');
  translation.className = 'translation';
  translation.textContent = '[' + m.ChatTranslationLanguage + '] ' + m.ChatMessage;
  line.append(translation);
  $('chatLog').scrollTop = $('chatLog').scrollHeight;
}

function renderTyping() {
  $('typing').textContent = [...typing.values()].map(name => t('isTyping', name)).join(' ');
}

function renderSubtitles() {
  const box = $('subtitles');
  box.replaceChildren();
  for (const [id, line] of subtitleLines) {
    if (Date.now() - line.at > 7500) continue;
    const div = document.createElement('div');
    div.textContent = nameOf(id) + ': ' + line.text;
    box.append(div);
  }
}

$('chatForm').addEventListener('submit', e => {
  e.preventDefault();
  const message = $('chatInput').value.trim();
  if (!message) return;
  const target = $('chatTarget').value;
  send({
    Action: 'WEB_CHAT',
    ChatMessage: message,
    TargetClientId: target && target !== 'owner' ? target : undefined,
    ToRoomOwner: target === 'owner',
    TranslateChat: subtitlesActive && $('translateChat').checked
  });
  // Room chat comes back from the server; a private message does not, so it is shown here.
  if (target) addChat({ ClientId: session.ClientId, DisplayName: nameOf(session.ClientId, joinRequest.DisplayName), ChatMessage: message }, true);
  $('chatInput').value = '';
  stopTyping();
});

$('chatInput').addEventListener('input', () => {
  if (typingTimer) clearTimeout(typingTimer);
  else send({ Action: 'WEB_CHAT_TYPING_START' });
  typingTimer = setTimeout(stopTyping, 3000);
});

function stopTyping() {
  if (!typingTimer) return;
  clearTimeout(typingTimer);
  typingTimer = null;
  send({ Action: 'WEB_CHAT_TYPING_STOP' });
}

// ---- screen, cursor, click ----

function showScreen(bytes) {
  const url = URL.createObjectURL(new Blob([bytes], { type: 'image/jpeg' }));
  if (screenUrl) URL.revokeObjectURL(screenUrl);
  screenUrl = url;
  $('screen').src = url;
  show($('screen'), true);
  show($('noScreen'), false);
}

function clearScreen() {
  if (screenUrl) URL.revokeObjectURL(screenUrl);
  screenUrl = null;
  $('screen').removeAttribute('src');
  show($('screen'), false);
  show($('cursor'), false);
  show($('noScreen'), true);
}

function showCursor(m) {
  const cursor = $('cursor');
  cursor.style.left = (m.CursorX * 100) + '%';
  cursor.style.top = (m.CursorY * 100) + '%';
  show(cursor, !!screenUrl);
}

$('screen').addEventListener('click', e => {
  if (!rights.CommunicationAllowed || session.IsBroadcastViewer) return;
  const box = e.target.getBoundingClientRect();
  send({ Action: 'WEB_CLICK', CursorX: (e.clientX - box.left) / box.width, CursorY: (e.clientY - box.top) / box.height });
});

// ---- binary frames ----

// Reads a [u16 little-endian length][UTF-8 text] field; returns the text and the offset after it.
function readText(bytes, offset) {
  const length = bytes[offset] | (bytes[offset + 1] << 8);
  const end = offset + 2 + length;
  return [new TextDecoder().decode(bytes.subarray(offset + 2, end)), end];
}

function onBinary(bytes) {
  if (bytes.length < 2) return;
  switch (bytes[0]) {
    case 1:
    case 12:
      showScreen(bytes.subarray(1));
      break;
    case 6: {
      const [senderId, offset] = readText(bytes, 1);
      showTile(senderId, bytes.subarray(offset));
      break;
    }
    case 2: {
      const [senderId, offset] = readText(bytes, 1);
      playPcm(senderId, bytes.subarray(offset));
      break;
    }
    case 3: {
      const [sender, nameOffset] = readText(bytes, 1);
      const [fileName, offset] = readText(bytes, nameOffset);
      showMirrored(sender, fileName, bytes.subarray(offset));
      break;
    }
  }
}

function tileFor(id) {
  let tile = tiles.get(id);
  if (!tile) {
    const div = document.createElement('div');
    div.className = 'camera-tile';
    const img = document.createElement('img');
    const label = document.createElement('div');
    div.append(img, label);
    $('cameras').append(div);
    tile = { div, img, label, url: null };
    tiles.set(id, tile);
  }
  tile.label.textContent = nameOf(id);
  return tile;
}

function showTile(id, bytes) {
  const tile = tileFor(id);
  const url = URL.createObjectURL(new Blob([bytes], { type: 'image/jpeg' }));
  if (tile.url) URL.revokeObjectURL(tile.url);
  tile.url = url;
  tile.img.src = url;
}

function removeTile(id) {
  const tile = tiles.get(id);
  if (!tile) return;
  if (tile.url) URL.revokeObjectURL(tile.url);
  tile.div.remove();
  tiles.delete(id);
}

function showMirrored(sender, fileName, bytes) {
  const pdf = fileName.toLowerCase().endsWith('.pdf');
  const url = URL.createObjectURL(new Blob([bytes], { type: pdf ? 'application/pdf' : '' }));
  const figure = document.createElement('figure');
  figure.className = 'mirrored m-0';
  const link = document.createElement('a');
  link.href = url;
  link.target = '_blank';
  link.rel = 'noopener';
  if (pdf) {
    link.textContent = fileName;
  } else {
    const img = document.createElement('img');
    img.src = url;
    img.alt = fileName;
    link.append(img);
  }
  const caption = document.createElement('figcaption');
  caption.textContent = sender + ': ' + fileName;
  figure.append(link, caption);
  $('images').prepend(figure);
}

// 16 kHz mono s16le, queued per sender so packets play back to back.
function playPcm(senderId, bytes) {
  if (!speakerOn || !audioCtx) return;
  const count = bytes.length >> 1;
  if (count === 0) return;
  const view = new DataView(bytes.buffer, bytes.byteOffset, count * 2);
  const buffer = audioCtx.createBuffer(1, count, SAMPLE_RATE);
  const channel = buffer.getChannelData(0);
  for (let i = 0; i < count; i++) channel[i] = view.getInt16(i * 2, true) / 32768;
  const source = audioCtx.createBufferSource();
  source.buffer = buffer;
  source.connect(audioCtx.destination);
  const now = audioCtx.currentTime;
  let at = playTimes.get(senderId) || 0;
  if (at < now || at > now + 1) at = now + 0.1;
  source.start(at);
  playTimes.set(senderId, at + buffer.duration);
}

// ---- microphone, camera, own screen ----

async function toggleMic() {
  if (mic) {
    stopMic();
  } else {
    try {
      if (micMutedByOwner) send({ Action: 'UNMUTE_SELF_MICROPHONE' });
      const stream = await navigator.mediaDevices.getUserMedia({
        audio: { channelCount: 1, echoCancellation: true, noiseSuppression: true }
      });
      const source = audioCtx.createMediaStreamSource(stream);
      const node = audioCtx.createScriptProcessor(4096, 1, 1);
      const step = audioCtx.sampleRate / SAMPLE_RATE;
      node.onaudioprocess = e => {
        const input = e.inputBuffer.getChannelData(0);
        const count = Math.floor(input.length / step);
        const packet = new DataView(new ArrayBuffer(1 + count * 2));
        packet.setUint8(0, 4);
        for (let i = 0; i < count; i++) {
          const sample = Math.max(-1, Math.min(1, input[Math.floor(i * step)]));
          packet.setInt16(1 + i * 2, sample * 32767, true);
        }
        sendMedia(packet.buffer);
      };
      source.connect(node);
      node.connect(audioCtx.destination);
      mic = { stream, source, node };
    } catch (err) {
      notice(err.message, 'warning');
    }
  }
  sendAudioState();
  updateControls();
}

function stopMic() {
  if (!mic) return;
  mic.node.disconnect();
  mic.source.disconnect();
  mic.stream.getTracks().forEach(track => track.stop());
  mic = null;
}

async function startVideo(stream) {
  const video = document.createElement('video');
  video.muted = true;
  video.playsInline = true;
  video.srcObject = stream;
  await video.play();
  return video;
}

async function toggleCamera() {
  if (camera) {
    stopCamera(true);
    return;
  }
  try {
    const stream = await navigator.mediaDevices.getUserMedia({ video: { width: 320, height: 240 } });
    const video = await startVideo(stream);
    const canvas = document.createElement('canvas');
    canvas.width = 320;
    canvas.height = 240;
    const preview = document.createElement('div');
    preview.className = 'camera-tile';
    preview.append(video, document.createTextNode(t('you')));
    $('cameras').prepend(preview);
    send({ Action: 'WEB_CAMERA_INTENT_SET', CameraDesired: true });
    // Five pictures a second stays under the server's limit of eight.
    const timer = setInterval(() => {
      canvas.getContext('2d').drawImage(video, 0, 0, canvas.width, canvas.height);
      canvas.toBlob(blob => { if (blob && blob.size <= 200000) sendFrame(5, blob); }, 'image/jpeg', 0.6);
    }, 200);
    camera = { stream, timer, preview };
  } catch (err) {
    notice(err.message, 'warning');
  }
  updateControls();
}

function stopCamera(notify) {
  if (!camera) return;
  clearInterval(camera.timer);
  camera.stream.getTracks().forEach(track => track.stop());
  camera.preview.remove();
  camera = null;
  if (notify) send({ Action: 'WEB_CAMERA_INTENT_SET', CameraDesired: false });
  updateControls();
}

async function toggleShare() {
  if (share) {
    stopShare(true);
    return;
  }
  try {
    const stream = await navigator.mediaDevices.getDisplayMedia({ video: true, audio: false });
    const video = await startVideo(stream);
    const canvas = document.createElement('canvas');
    send({ Action: 'WEB_SCREEN_SHARE_REQUEST' });
    const timer = setInterval(() => {
      if (!video.videoWidth) return;
      const scale = Math.min(1, 1280 / video.videoWidth);
      canvas.width = Math.round(video.videoWidth * scale);
      canvas.height = Math.round(video.videoHeight * scale);
      canvas.getContext('2d').drawImage(video, 0, 0, canvas.width, canvas.height);
      canvas.toBlob(blob => { if (blob && blob.size <= 1000000) sendFrame(7, blob); }, 'image/jpeg', 0.7);
    }, 300);
    stream.getVideoTracks()[0].addEventListener('ended', () => stopShare(true));
    share = { stream, timer, confirmed: false };
  } catch (err) {
    notice(err.message, 'warning');
  }
  updateControls();
}

function stopShare(notify) {
  if (!share) return;
  clearInterval(share.timer);
  share.stream.getTracks().forEach(track => track.stop());
  share = null;
  if (notify) send({ Action: 'WEB_SCREEN_SHARE_STOP' });
  updateControls();
}

// ---- file upload: [8][int64 size][name], [9][data]..., [10] end or [11] cancel ----

$('fileInput').addEventListener('change', async () => {
  const file = $('fileInput').files[0];
  $('fileInput').value = '';
  if (!file || upload) return;
  if (file.size === 0 || file.size > MAX_UPLOAD) {
    notice(t('uploadTooLarge'), 'warning');
    return;
  }
  const socket = ws;
  const job = upload = { cancelled: false };
  const name = new TextEncoder().encode(file.name);
  const start = new Uint8Array(9 + name.length);
  start[0] = 8;
  new DataView(start.buffer).setBigInt64(1, BigInt(file.size), true);
  start.set(name, 9);
  socket.send(start);
  show($('uploadRow'), true);
  for (let offset = 0; offset < file.size && !job.cancelled; offset += UPLOAD_CHUNK) {
    while (socket.bufferedAmount > 4 * UPLOAD_CHUNK && socket.readyState === WebSocket.OPEN) {
      await new Promise(resolve => setTimeout(resolve, 50));
    }
    if (socket.readyState !== WebSocket.OPEN) job.cancelled = true;
    if (job.cancelled) break;
    socket.send(new Blob([Uint8Array.of(9), file.slice(offset, offset + UPLOAD_CHUNK)]));
    $('uploadStatus').textContent = t('uploading', file.name,
      Math.floor(100 * Math.min(file.size, offset + UPLOAD_CHUNK) / file.size));
  }
  if (socket.readyState === WebSocket.OPEN) socket.send(Uint8Array.of(job.cancelled ? 11 : 10));
  upload = null;
  show($('uploadRow'), false);
  if (!job.cancelled) addSystem(t('uploadDone', file.name));
});

$('uploadCancel').addEventListener('click', () => {
  if (upload) upload.cancelled = true;
});

updateControls();
